/*
 * Describes one licensed product to the licensing host: identifiers, title, web address, key mask
 * and the product, version 2 and edition checks run by ValidateProductKey. The key entry step it
 * inherits from LegacyPluginBase returns the typed key unchanged, so these checks are not applied
 * on that path.
 */
namespace NorsaTia
{
  using System;
  using System.Runtime.InteropServices;

  using McNeel.License;

  public class Brazil20PlugIn : LegacyPluginBase
  {
    public Brazil20PlugIn()
    {
    }

    public override Guid ZooPluginId()
    {
      return new Guid("750BE624-EE80-40B9-9CBD-13AC6C76E91E");
    }

    public override string Web()
    {
      return "http://brazil.vendor.example";
    }

    public override string ProductTitle()
    {
      return "Brazil 2.0";
    }

    public override Guid RhinoPluginId()
    {
      return new Guid("66D400A8-0D44-4511-A9D6-613A4B6E0371");
    }

    public override string ProductKeyTextMask()
    {
      return ">BR2\\0-AAAA-AAAA-AAAA-AAAA-AAAA";
    }

    internal override bool ProductIsCorrect(Product product)
    {
      // Accepts only the Brazil product enum value.
      return product == Product.Brazil;
    }

    internal override bool VersionIsCorrect(double version)
    {
      // Exact comparison: a key version of 2.0 passes, 2.5 does not.
      return version == 2;
    }

    internal override bool EditionIsCorrect(Edition edition)
    {
      // Refuses evaluation, beta and education editions and lets every other edition through.
      return edition != Edition.Evaluation && edition != Edition.Beta && edition != Edition.Education;
    }
  }
}
