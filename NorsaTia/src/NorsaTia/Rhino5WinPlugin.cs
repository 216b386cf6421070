/*
 * Identifies Rhino 5 for Windows to the licensing host and supplies the product, version 5 and
 * edition checks that ValidateProductKey applies during the full PluginBase key entry.
 */
namespace NorsaTia
{
  using System;
  using McNeel.License;

  public class Rhino5WinPlugin : PluginBase
  {
    public Rhino5WinPlugin()
    {
    }

    public override Guid ZooPluginId()
    {
      return new Guid("DC5730AB-3685-47B9-A634-15BC2BF6FC72");
    }

    public override string Web()
    {
      return "http://www.rhino3d.example";
    }

    public override string ProductTitle()
    {
      return "Rhino 5 for Windows";
    }

    public override Guid RhinoPluginId()
    {
      return new Guid("60515F84-8F7F-41da-801D-1C87E32F88F5"); // Rhino 5 for Windows
    }

    public override string ProductKeyTextMask()
    {
      return ">RH5\\0-AAAA-AAAA-AAAA-AAAA-AAAA";
    }

    internal override bool ProductIsCorrect(Product product)
    {
      // Both the Rhinoceros and RhinocerosWip product values pass, so version and edition decide
      // between them.
      return product == Product.Rhinoceros || product == Product.RhinocerosWip;
    }

    internal override bool VersionIsCorrect(double version)
    {
      // Exact comparison against 5; a 6.0 key fails with WrongVersion.
      return version == 5;
    }

    internal override bool EditionIsCorrect(Edition edition)
    {
      // Refuses evaluation, beta and education editions; all others pass.
      return edition != Edition.Evaluation && edition != Edition.Beta && edition != Edition.Education;
    }
  }
}
