namespace ZooAdmin
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Diagnostics;
    using Eto.Drawing;
    using Eto.Forms;
    using ZooCommon;

    internal sealed class AboutForm : Dialog
  {
    public AboutForm()
    {
      Icon = Eto.Drawing.Icon.FromResource("ZooAdmin.Resources.Zoo.ico");
      Padding = new Padding(5);
      Resizable = false;
      Title = $"About {ZooServiceSettings.AppName}";
      WindowStyle = WindowStyle.Default;

      // A throwaway Label is created only to read the platform's default label font, so the
      // heading scales with whatever size that is.
      var defaultLabel = new Label();
      var defaultfont = defaultLabel.Font;
      var largerfont = new Font(defaultfont.Family, defaultfont.Size*2.0f, FontStyle.Bold, defaultLabel.Font.FontDecoration);

      LinkButton link_button = new LinkButton();
      link_button.Text = ZooServiceSettings.WebLocation;
      // The link opens whatever text it displays, so the shown address and the opened target
      // cannot drift apart.
      link_button.Click += (sender, e) => { Process.Start(link_button.Text); };

      Button close_button = new Button();
      close_button.Text = "Close";
      DefaultButton = close_button;
      // DefaultButton was just set to close_button, so this handler is attached to that same
      // button.
      DefaultButton.Click += (a, b) => this.Close();

      var button_row = new TableLayout
      {
        Padding = new Padding(5, 10, 5, 5),
        Spacing = new Size(5,5),
        Rows = { new TableRow(
            null,
            DefaultButton,
            null
          )}
      };

      var table_layout = new TableLayout
      {
        Padding = new Padding(5),
        Spacing = new Size(5, 5),
        Rows =
        {
          new TableRow(
            new Label { Text = ZooServiceSettings.AppName, Font = largerfont }
            ),
          new TableRow(
            new Label { Text = AssemblyVersion }
            ),
         new TableRow(
            new Label { Text = AssemblyBuild }
            ),
          new TableRow(
            new Label { Text = AssemblyCopyright }
            ),
          new TableRow(
            new Label { Text = "All rights reserved." }
            ),
          new TableRow(link_button),
          new TableRow(button_row),
        }
      };

      Content = table_layout;
    }

    private void CloseButton_Click(object sender, EventArgs e)
    {
      Close();
    }

    private string AssemblyVersion
    {
      get
      {
        // Major 7 and minor 0 render as "Version 7 SR0", with the minor number shown as the
        // service-release number.
        return $"Version {RhinoBuildConstants.MAJOR_VERSION} SR{RhinoBuildConstants.MINOR_VERSION}";
      }
    }

    private string AssemblyBuild
    {
      get
      {
        // An invalid YEAR, MONTH or DAY_OF_MONTH combination makes the DateTime constructor throw
        // while the dialog is being built.
        var date = new DateTime(RhinoBuildConstants.YEAR, RhinoBuildConstants.MONTH, RhinoBuildConstants.DAY_OF_MONTH);
        // ToShortDateString follows the current culture, so the date part of this line differs
        // between machines.
        return $"({RhinoBuildConstants.VERSION_STRING}, {date.ToShortDateString()})";
      }
    }

    public static string AssemblyCopyright
    {
      get
      {
        var copyright = "Copyright © 1993-2020, Northwind && Partners.";
        // Only attributes declared directly on the executing assembly are checked, with inherit
        // set to false, and only the first one found is used.
        var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
        if (attributes.Any())
        {
          copyright = ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
        }

        return copyright;
      }
    }
  }
}
