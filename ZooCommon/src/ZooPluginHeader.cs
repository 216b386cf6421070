using System;
using System.Runtime.Serialization;

namespace ZooCommon
{
  /// <summary>
  /// A product that a loaded plug-in offers.
  /// </summary>
  [DataContract]
  public class ZooPluginHeader
  {
    [DataMember]
    public Guid ZooPluginId { get; set; }

    [DataMember]
    public string ProductTitle { get; set; }

    [DataMember]
    public string PluginPath { get; set; }

    [DataMember]
    public string ProductKeyTextMask { get; set; }

    [DataMember]
    public bool IsReleased { get; set; }

    /// <summary>
    /// A header needs a non-empty id and a title. Path, mask and release flag may be unset.
    /// </summary>
    public bool IsValid()
    {
      return ZooPluginId != Guid.Empty && !string.IsNullOrEmpty(ProductTitle);
    }

    /// <summary>
    /// Two headers are the same product when their ids match, whatever their titles or paths.
    /// </summary>
    public override bool Equals(object obj)
    {
      var other = obj as ZooPluginHeader;
      return null != other && ZooPluginId == other.ZooPluginId;
    }

    public override int GetHashCode()
    {
      return ZooPluginId.GetHashCode();
    }
  }
}
