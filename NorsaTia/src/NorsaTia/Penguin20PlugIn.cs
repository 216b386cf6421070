/*
 * Identifies one licensed product to the licensing host and supplies the product, version 2 and
 * edition checks that ValidateProductKey applies. Because it derives from LegacyPluginBase,
 * interactive key entry returns the key as typed without applying them.
 */
namespace NorsaTia
{
  using System;
  using System.Runtime.InteropServices;

  using McNeel.License;

  public class Penguin20PlugIn : LegacyPluginBase
  {
    public Penguin20PlugIn()
    {
    }

    public override Guid ZooPluginId()
    {
      return new Guid("5E10ED99-CE13-4409-A037-93B6945F246E");
    }

    public override string Web()
    {
      return "http://www.penguin3d.example";
    }

    public override string ProductTitle()
    {
      return "Penguin 2.0";
    }

    public override Guid RhinoPluginId()
    {
      return new Guid("AE7DA321-ECD9-4b34-96C6-943DF284A88A");
    }

    public override string ProductKeyTextMask()
    {
      return ">PE2\\0-AAAA-AAAA-AAAA-AAAA-AAAA";
    }

    internal override bool ProductIsCorrect(Product product)
    {
      // Accepts only the Penguin product enum value.
      return product == Product.Penguin;
    }

    internal override bool VersionIsCorrect(double version)
    {
      // Exact comparison, so 2.0 passes and 2.1 fails.
      return version == 2;
    }

    internal override bool EditionIsCorrect(Edition edition)
    {
      // Refuses evaluation, beta and education editions; any other edition passes.
      return edition != Edition.Evaluation && edition != Edition.Beta && edition != Edition.Education;
    }
  }
}
