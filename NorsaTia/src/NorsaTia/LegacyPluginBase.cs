/*
 * Accepts any typed product key unchanged, returning 0 without any checks or dialog.
 */
namespace NorsaTia
{
  public abstract class LegacyPluginBase : PluginBase
  {
    public override int ValidateProductKeyUI(string productKey, out string validatedKey)
    {
      validatedKey = productKey;
      return 0;
    }
  }
}
