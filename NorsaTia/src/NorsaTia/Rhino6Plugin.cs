/*
 * Identifies Rhino 6 to the licensing host and supplies the product, version 6 and edition checks
 * used by ValidateProductKey. Its edition check is looser than the version 5 classes' check.
 */
using System;

namespace NorsaTia
{
  using McNeel.License;

  public class Rhino6Plugin : PluginBase
  {
    public Rhino6Plugin()
    {
    }

    public override Guid ZooPluginId()
    {
      return new Guid("9E04C307-60A0-447A-BE67-3A37D657C61D");
    }

    public override string Web()
    {
      return "http://www.rhino3d.example";
    }

    public override string ProductTitle()
    {
      return "Rhino 6";
    }

    public override Guid RhinoPluginId()
    {
      return new Guid("55500D41-3A41-4474-99B3-684032A4F4DF"); // Rhino 6
    }

    public override string ProductKeyTextMask()
    {
      return ">RH6\\0-AAAA-AAAA-AAAA-AAAA-AAAA";
    }

    /// <summary>
    /// Returns true, the same value as the PluginBase default.
    /// </summary>
    public override Boolean IsReleased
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
      // Exact comparison: 6.0 passes, while 5.0 or 7.0 gives WrongVersion.
      return version == 6;
    }

    internal override bool EditionIsCorrect(Edition edition)
    {
      // Only evaluation is refused here, so beta and education keys pass, and beta keys are then
      // marked with the Beta build type.
      return edition != Edition.Evaluation;
    }
  }
}
