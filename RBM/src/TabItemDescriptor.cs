namespace RBM
{
    /// <summary>
    /// Tag of a main-window tab; IsDynamic marks a tab built from the web manifest.
    /// </summary>
    public class TabItemDescriptor
    {
        public bool IsDynamic { get; set; }
    }
}
