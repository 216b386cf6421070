/*
 * Identifies Rhino 7 to the licensing host and supplies the product, version 7 and edition checks
 * used by ValidateProductKey. Its RhinoPluginId matches LICENSE_GUID_V7_COMMERCIAL in
 * RhinoBuildConstants.
 */
using System;

namespace NorsaTia
{
  using McNeel.License;

  public class Rhino7Plugin : PluginBase
  {
    public Rhino7Plugin()
    {
    }

    public override Guid ZooPluginId()
    {
      return new Guid("4CAB2DC7-B801-4FE0-B2F3-8D0598468EAC");
    }

    public override string Web()
    {
      return "http://www.rhino3d.example";
    }

    public override string ProductTitle()
    {
      return "Rhino 7";
    }

    public override Guid RhinoPluginId()
    {
      return new Guid("59FF75C9-9C71-4EF8-A290-6B590F3FC63A"); // Rhino 7
    }

    public override string ProductKeyTextMask()
    {
      return ">RH7\\0-AAAA-AAAA-AAAA-AAAA-AAAA";
    }

    /// <summary>
    /// Returns true, the same value as the PluginBase default.
    /// </summary>
    public override bool IsReleased
    {
      get
      {
        return true;
      }
    }

    internal override bool ProductIsCorrect(Product product)
    {
      // Both the Rhinoceros and RhinocerosWip product values are accepted.
      return product == Product.Rhinoceros || product == Product.RhinocerosWip;
    }

    internal override bool VersionIsCorrect(double version)
    {
      // Exact comparison: 7.0 passes, while a 6.0 key gives WrongVersion.
      return version == 7;
    }

    internal override bool EditionIsCorrect(Edition edition)
    {
        // Only evaluation is refused, so beta and education keys are accepted.
        return edition != Edition.Evaluation;
    }
  }
}
