namespace zentenix.resourcemanager
{
  /// <summary>
  /// Marks a type for discovery by RefreshDynamicCache. Filename, lowercased, becomes its lookup
  /// key.
  /// </summary>
  public class DResourceAttr : System.Attribute
  {
    public string Filename { get; set; }
    public int Type { get; set; }
    public int ProtocolVersion { get; set; }

    public DResourceAttr(string filename, int type = 1, int protocolVersion = 1)
    {
      this.Filename = filename;
      // Type is compared as a bit mask in GetDynamicResource, so each kind should occupy its own
      // bits.
      this.Type = type;
      this.ProtocolVersion = 1;
    }

    public override string ToString()
    {
      return Filename;
    }
  }
}
