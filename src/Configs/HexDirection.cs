namespace SelviNia.Configs
{
    /// <summary>
    /// The six sides of a hex slot, in the order that WFCHelper.GetNeighbor handles them.
    /// </summary>
    public enum HexDirection
    {
        N,
        NE,
        SE,
        S,
        SW,
        NW
    }
}
