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

    public DResourceAttr(string filename, double type, double protocolVersion) : this(filename, (int)type, (int)protocolVersion)
    {
    }

    public override string ToString()
    {
      return Filename;
    }
  }

  /// <summary>
  /// DResourceAttr written with the resource's MIME kind (a ResourceManager.ResourceMimeType value);
  /// given only a filename it is a JSON resource.
  /// </summary>
  public class DResource : DResourceAttr
  {
    public DResource(string filename, int mime = ResourceManager.ResourceMimeType.json, int version = ResourceManager.ResourceVersion.v1_0) : base(filename, mime, version)
    {
    }
  }
}
