namespace DorlaTor.ViewModel.Groups
{
    /// <summary>
    /// The location groups by the names the lists group by (the HeaderText of LocationGroups'
    /// groups), in their order; the first, the headerless group on top, shows no header.
    /// </summary>
    public enum LocationGroups
    {
        Headerless,
        Private,
        Public,
        Favorites,
        Recommended
    }
}
