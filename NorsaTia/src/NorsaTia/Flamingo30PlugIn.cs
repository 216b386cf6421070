/*
 * Identifies one licensed product (version 3) to the licensing host and supplies the product,
 * version and edition checks used by ValidateProductKey. It derives from LegacyPluginBase, whose
 * key entry step skips the dialog and the checks.
 */
namespace NorsaTia
{
  using System;
  using McNeel.License;

  public class Flamingo30PlugIn : LegacyPluginBase
  {
    public Flamingo30PlugIn()
    {
    }

    public override Guid ZooPluginId()
    {
      return new Guid("8C41F981-CC43-44D5-BBA7-0A84FF33947D");
    }

    public override string Web()
    {
      return "http://www.flamingo3d.example";
    }

    public override string ProductTitle()
    {
      return "Flamingo nXt";
    }

    public override Guid RhinoPluginId()
    {
      return new Guid("20164CFD-558E-49FA-86FB-671443DE7BB2");
    }

    public override string ProductKeyTextMask()
    {
      return ">F\\L3\\0-AAAA-AAAA-AAAA-AAAA-AAAA";
    }

    internal override bool ProductIsCorrect(Product product) {
      // Accepts only the Flamingo product enum value.
      return product == Product.Flamingo;
    }

    internal override bool VersionIsCorrect(double version)
    {
      // Exact comparison against 3, so 3.0 passes and 3.1 fails.
      return version == 3;
    }

    internal override bool EditionIsCorrect(Edition edition)
    {
      // Refuses evaluation, beta and education editions; all others pass.
      return edition != Edition.Evaluation && edition != Edition.Beta && edition != Edition.Education;
    }
  }
}
