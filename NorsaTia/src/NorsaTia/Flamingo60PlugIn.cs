/*
 * Identifies one licensed product to the licensing host and supplies its checks for product, major
 * version 6 and edition. It uses the full PluginBase key entry, so a key must pass
 * ValidateProductKey and then the validation dialog.
 */
namespace NorsaTia
{
  using System;
  using System.Runtime.InteropServices;

  using McNeel.License;

  public class Flamingo60PlugIn : PluginBase
  {
    public Flamingo60PlugIn()
    {
    }

    public override Guid ZooPluginId()
    {
      return new Guid("46C0CE8F-A50D-46DB-8B92-1D46BC60F598");
    }

    public override string Web()
    {
      return "http://www.flamingo3d.example/";
    }

    public override string ProductTitle()
    {
      return "Flamingo nXt 6.0";
    }

    public override Guid RhinoPluginId()
    {
      return new Guid("FDF99A61-D8BD-4AA9-AA2E-9A16ABB1707F"); // Flamingo 6.0
    }

    public override string ProductKeyTextMask()
    {
      return ">F\\L6A-AAAA-AAAA-AAAA-AAAA-AAAA";
    }

    internal override bool ProductIsCorrect(Product product)
    {
      // Shares its product enum value with the version 3 and 5 classes; only the version check
      // separates them.
      return product == Product.Flamingo;
    }

    internal override bool VersionIsCorrect(double version)
    {
      // Exact comparison: 6.0 passes, while a 5.0 key yields WrongVersion.
      return version == 6;
    }

    internal override bool EditionIsCorrect(Edition edition)
    {
      // Refuses evaluation, beta and education editions and accepts every other edition.
      return edition != Edition.Evaluation && edition != Edition.Beta && edition != Edition.Education;
    }
  }
}
