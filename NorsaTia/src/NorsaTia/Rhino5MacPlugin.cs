/*
 * Identifies Rhino 5 for Mac to the licensing host and supplies the product, version 5 and edition
 * checks that ValidateProductKey runs through the full PluginBase key entry.
 */
namespace NorsaTia
{
  using System;
  using McNeel.License;

  public class Rhino5MacPlugin : PluginBase
  {
    public Rhino5MacPlugin()
    {
    }

    public override Guid ZooPluginId()
    {
      return new Guid("AEA74FFA-3EB4-417F-8A4A-3E662EA54939");
    }

    public override string Web()
    {
      return "http://www.rhino3d.example/mac";
    }

    public override string ProductTitle()
    {
      return "Rhino 5 for Mac";
    }

    public override Guid RhinoPluginId()
    {
      return new Guid("781B000C-8D0B-4ED3-8EAD-213BDB848F39"); // Rhino 5 for Mac
    }

    public override string ProductKeyTextMask()
    {
      return ">MR5\\0-AAAA-AAAA-AAAA-AAAA-AAAA";
    }

    internal override bool ProductIsCorrect(Product product)
    {
      // Accepts only the Mac product enum value, so a Windows version 5 key fails here with
      // WrongProduct.
      return product == Product.RhinocerosMac;
    }

    internal override bool VersionIsCorrect(double version)
    {
      // Exact comparison: 5.0 passes, 5.1 does not.
      return version == 5;
    }

    internal override bool EditionIsCorrect(Edition edition)
    {
      // Refuses evaluation, beta and education editions; every other edition passes.
      return edition != Edition.Evaluation && edition != Edition.Beta && edition != Edition.Education;
    }
  }
}
