// A plain stand-in for Unity's log and random generator; it is not Unity.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Warning,
        Log,
        Exception
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine(type == LogType.Log ? condition : $"{type}: {condition}");
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            // Unlike Unity, which logs "Null", a null message throws here.
            Application.Log(message.ToString(), "", LogType.Log);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Application.Log(string.Format(format, args), "", LogType.Log);
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            Application.Log(string.Format(format, args), "", LogType.Warning);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            Application.Log(string.Format(format, args), "", LogType.Error);
        }

        public static void LogException(Exception exception)
        {
            Application.Log($"{exception.GetType().Name}: {exception.Message}", exception.StackTrace, LogType.Exception);
        }
    }

    public static class Random
    {
        private static System.Random generator = new System.Random();

        public static void InitState(int seed)
        {
            generator = new System.Random(seed);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            return generator.Next(minInclusive, maxExclusive);
        }
    }
}
