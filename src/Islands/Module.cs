/*
 * Defines a square tile for the island test: a MonoBehaviour prefab with an id, one Transition per
 * side, the rotations it may take and a selection weight. RotatedModule pairs a prefab with one
 * rotation and decides whether two edges fit. The static helpers convert between directions, grid
 * offsets and rotation angles. Direction and Rotation values are used as the numbers 0 to 3, with
 * COUNT as the cycle length.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelviNia.WFC.Test.Islands
{
    public class Module : MonoBehaviour
    {
        [Serializable] public enum Direction { North, East, South, West, COUNT, INVALID = 99 };
        [Serializable] public enum EdgeType { Land, Sea, COUNT, INVALID = 99 };
        [Serializable] public enum Rotation { Deg0, Deg90, Deg180, Deg270, COUNT, INVALID = 99 };
        /// <summary>
        /// Holds two edge types for one side of the tile before rotation.
        /// </summary>
        [Serializable] public struct Transition
        {
            public Direction direction;
            public EdgeType edgeType1;
            public EdgeType edgeType2;
        }
        [Serializable] public class RotatedModule
        {
            public string id;
            public Rotation rotation;
            public Module module;

            public RotatedModule(Rotation rotation, Module module)
            {
                this.rotation = rotation;
                this.module = module;
                // A module with id "x" and rotation Deg90 gives "x_Deg90".
                this.id = string.Format("{0}_{1}", module.id, rotation.ToString());
            }

            public bool CanBeAdjacentTo(Direction direction, RotatedModule other)
            {
                Transition? thisTransition = module.GetTransitionByDirection(direction, rotation);

                Direction otherDirection = GetOppositeDirection(direction);
                Transition? otherTransition = other.module.GetTransitionByDirection(otherDirection, other.rotation);

                // The edge types are compared crosswise, first against second, because the two
                // sides belong to facing tiles. An East side (Land, Sea) fits a neighbour's West
                // side (Sea, Land) but not (Land, Sea). A side without a Transition never fits.
                return thisTransition != null
                    && otherTransition != null
                    && thisTransition.Value.edgeType1 == otherTransition.Value.edgeType2
                    && thisTransition.Value.edgeType2 == otherTransition.Value.edgeType1;
            }
        }

        [SerializeField] public string id;
        [SerializeField] public List<Transition> transitions;
        [SerializeField] public List<Rotation> possibleRotations;
        [SerializeField, Range(1,10)] public int selectionWeight = 1; 

        public Transition? GetTransitionByDirection(Direction direction, Rotation rotation = Rotation.Deg0)
        {
            // Maps a side of the rotated tile back to the unrotated side that holds its data: (4 +
            // direction − rotation) mod 4. Deg90 East gives (4 + 1 − 1) % 4 = 0, North; Deg270
            // North gives (4 + 0 − 3) % 4 = 1, East. Adding COUNT keeps the value non-negative.
            Direction transformedDirection = (Direction)(((int)Direction.COUNT + (int)direction - (int)rotation) % (int)Direction.COUNT);

            foreach (Transition transition in transitions)
            {
                if (transition.direction == transformedDirection)
                {
                    return transition;
                }
            }

            // Returns null when no transition is defined for that side. The first match wins.
            return null;
        }

        public static Vector2Int GetVectorFromDirection(Direction direction)
        {
            switch (direction)
            {
                // North is +y in grid coordinates. COUNT and INVALID give a zero offset.
                case Direction.North: return new Vector2Int(0, 1);
                case Direction.East: return new Vector2Int(1, 0);
                case Direction.South: return new Vector2Int(0, -1);
                case Direction.West: return new Vector2Int(-1, 0);
                default: return new Vector2Int(0, 0);
            }
        }

        public static Direction GetDirectionFromVector(Vector2Int vector)
        {
            if (vector == new Vector2Int(0, 1))
            {
                return Direction.North;
            }
            else if (vector == new Vector2Int(1, 0))
            {
                return Direction.East;
            }
            else if (vector == new Vector2Int(0, -1))
            {
                return Direction.South;
            }
            else if (vector == new Vector2Int(-1, 0))
            {
                return Direction.West;
            }

            // Any offset that is not a unit step, including a row-wrapped neighbour's, gives
            // INVALID.
            return Direction.INVALID;
        }

        public static Direction GetOppositeDirection(Direction direction)
        {
            // Adding 2 mod 4 swaps North with South and East with West.
            return (Direction)(((int)direction + 2) % (int)Direction.COUNT);
        }

        public static float GetDegreeFromRotation(Rotation rotation)
        {
            if ((int)rotation < (int)Rotation.COUNT)
            {
                // Deg0 to Deg270 give 0, 90, 180 and 270 degrees. COUNT and INVALID give 0.
                return (int)rotation * 90;
            }

            return 0;
        }
    }
}
