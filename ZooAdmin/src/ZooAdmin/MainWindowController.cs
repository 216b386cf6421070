/*
 * Declares a parameterless delegate for notice that the license list changed.
 */
using System.ServiceProcess;
using TelteRaUpdateClient;
using Eto.Forms;
using ZooAdmin;
using ZooCommon;

namespace ZooAdmin
{
    internal delegate void LicenseListChanged();
}
