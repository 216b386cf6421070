namespace NorsaTia
{
  using System;
  using McNeel.License;

  /// <summary>
  /// What each product plug-in says about itself and the keys it accepts.
  /// </summary>
  public abstract partial class PluginBase
  {
    public abstract Guid ZooPluginId();
    public abstract string Web();
    public abstract string ProductTitle();
    public abstract Guid RhinoPluginId();
    public abstract string ProductKeyTextMask();

    internal abstract bool ProductIsCorrect(Product product);
    internal abstract bool VersionIsCorrect(double version);
    internal abstract bool EditionIsCorrect(Edition edition);
  }
}
