/*
 * Identifies one licensed product to the licensing host and supplies its checks for product, major
 * version 5 and edition. It uses the full PluginBase key entry, which runs ValidateProductKey and
 * then the validation dialog.
 */
namespace NorsaTia
{
  using System;
  using System.Runtime.InteropServices;

  using McNeel.License;

  public class Flamingo50PlugIn : PluginBase
  {
    public Flamingo50PlugIn()
    {
    }

    public override Guid ZooPluginId()
    {
      return new Guid("93501840-DA01-42D2-A4B9-B9FA07049A51");
    }

    public override string Web()
    {
      return "http://www.flamingo3d.example/";
    }

    public override string ProductTitle()
    {
      return "Flamingo nXt 5.0";
    }

    public override Guid RhinoPluginId()
    {
      return new Guid("FD53F8C4-546D-47D1-8820-E66C97645A97"); // Flamingo 5.0
    }

    public override string ProductKeyTextMask()
    {
      return ">F\\L5A-AAAA-AAAA-AAAA-AAAA-AAAA";
    }

    internal override bool ProductIsCorrect(Product product)
    {
      // The same product enum value is accepted by the version 3 and version 6 classes, so the
      // version check below is what tells them apart.
      return product == Product.Flamingo;
    }

    internal override bool VersionIsCorrect(double version)
    {
      // Exact comparison: 5.0 passes, while a version 3 or 6 key fails with WrongVersion.
      return version == 5;
    }

    internal override bool EditionIsCorrect(Edition edition)
    {
      // Refuses evaluation, beta and education editions; every other edition passes.
      return edition != Edition.Evaluation && edition != Edition.Beta && edition != Edition.Education;
    }
  }
}
