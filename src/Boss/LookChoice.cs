namespace ThirdAcolyte.Boss
{
    /// <summary>His colours: as the game draws him, or the pale shell and dark body.</summary>
    internal enum LookChoice { Stock, PureVessel }
}
