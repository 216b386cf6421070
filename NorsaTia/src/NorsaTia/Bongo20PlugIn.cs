/*
 * Describes one licensed product to the licensing host. It supplies fixed identifiers, a title, a
 * web address and a key entry mask. Its product, version and edition checks are what the shared
 * ValidateProductKey in PluginBase uses to accept or reject a typed key.
 */
namespace NorsaTia
{
  using System;
  using System.Runtime.InteropServices;

  using McNeel.License;

  public class Bongo20PlugIn : PluginBase
  {
    public Bongo20PlugIn()
    {
    }

    public override Guid ZooPluginId()
    {
      return new Guid("F8980494-D435-4F65-93B4-FFAB1275CD4B");
    }

    public override string Web()
    {
      return "http://www.bongo3d.example";
    }

    public override string ProductTitle()
    {
      return "Bongo 2.0";
    }

    public override Guid RhinoPluginId()
    {
      return new Guid("1ABD5EFC-2C65-11D7-B6F7-0050BABF6BC2");
    }

    public override string ProductKeyTextMask()
    {
      return ">BO2\\0-AAAA-AAAA-AAAA-AAAA-AAAA";
    }

    internal override bool ProductIsCorrect(Product product)
    {
      // Only keys whose product enum value is Bongo pass; the check runs after PluginBase has
      // already rejected unknown products.
      return product == Product.Bongo;
    }

    internal override bool VersionIsCorrect(double version)
    {
      // Exact double comparison, so a key version of 2.0 passes and 2.1 fails.
      return version == 2;
    }

    internal override bool EditionIsCorrect(Edition edition)
    {
      // Evaluation, beta and education editions are refused; any other edition passes.
      return edition != Edition.Evaluation && edition != Edition.Beta && edition != Edition.Education;
    }
  }
}
