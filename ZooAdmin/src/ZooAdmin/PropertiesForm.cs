/*
 * Builds a fixed-size Eto dialog that shows every license in a cluster as four group boxes,
 * General, Licensed To, Usage and Details, stacked in one table with a Close button at the bottom.
 * Each group is a two-column table of caption and value labels. Text values pass through
 * ValidString and dates through ValidDate, so missing values display as "-".
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using Eto.Forms;
using ZooCommon;

namespace ZooAdmin
{
  sealed class PropertiesForm : Dialog
  {
    public PropertiesForm(ZooLicenseCluster cluster)
    {
      Icon = Eto.Drawing.Icon.FromResource("ZooAdmin.Resources.Zoo.ico");
      Padding = new Eto.Drawing.Padding(5);
      Resizable = false;
      Title = "Properties";
      WindowStyle = WindowStyle.Default;
      var layout = new TableLayout { Padding = new Eto.Drawing.Padding(5), Spacing = new Eto.Drawing.Size(5,5) };
      // Four rows per license, so a three-license cluster gives twelve group rows plus the button
      // row.
      foreach (var license in cluster.Licenses)
      {
        layout.Rows.Add(new TableRow(GeneralControls(license)));
        layout.Rows.Add(new TableRow(LicensedToControls(license)));
        layout.Rows.Add(new TableRow(UsageControls(license)));
        layout.Rows.Add(new TableRow(DetailsControls(license)));
      }
      layout.Rows.Add(new TableRow(ButtonControl()));
      Content = layout;
    }

    Control GeneralControls(ZooLicense license)
    {
      // The instance number in the header is zero-based, so LicenseInstance 0 with LicenseCount 3
      // shows "1 of 3".
      var layout = new TableLayout
      {
        Padding = new Eto.Drawing.Padding(5),
        Spacing = new Eto.Drawing.Size(10, 5),
        Rows =
        {
          new TableRow(new TableCell(new Label { Text = "Product:" }), new TableCell(new Label { Text = license.Data.LicenseTitle })),
          new TableRow(new TableCell(new Label { Text = "Type:" }), new TableCell(new Label { Text = license.Header.BuildTypeString })),
          new TableRow(new TableCell(new Label { Text = "Serial Number:" }), new TableCell(new Label { Text = license.Data.SerialNumber })),
          new TableRow(new TableCell(new Label { Text = "Instance:" }), new TableCell(new Label { Text = $"{license.Header.LicenseInstance+1} of {license.Data.LicenseCount}"})),
          new TableRow(new TableCell(new Label { Text = "Date Added:" }), new TableCell(new Label { Text = ValidDate(license.Data.DateAdded)})),
          new TableRow(new TableCell(new Label { Text = "Date Expires:" }), new TableCell(new Label { Text = ValidDate(license.Data.DateToExpire)}))
        }
      };
      return new GroupBox { Text = "General", Content = layout };
    }

    Control LicensedToControls(ZooLicense license)
    {
      var layout = new TableLayout
      {
        Padding = new Eto.Drawing.Padding(5),
        Spacing = new Eto.Drawing.Size(10, 5),
        Rows =
        {
          new TableRow(new TableCell(new Label { Text = "Owner:" }), new TableCell(new Label { Text = ValidString(license.Data.RegisteredOwner) })),
          new TableRow(new TableCell(new Label { Text = "Organization:" }), new TableCell(new Label { Text = ValidString(license.Data.RegisteredOrganization)})),
        }
      };
      return new GroupBox { Text = "Licensed To", Content = layout };
    }

    Control UsageControls(ZooLicense license)
    {
      // Date Expires here is the checkout expiry taken from Status, unlike the license expiry
      // shown under General.
      var layout = new TableLayout
      {
        Padding = new Eto.Drawing.Padding(5),
        Spacing = new Eto.Drawing.Size(10, 5),
        Rows =
        {
          new TableRow(new TableCell(new Label { Text = "Status:" }), new TableCell(new Label { Text = ValidString(license.Status.LicenseStateString) })),
          new TableRow(new TableCell(new Label { Text = "Computer:" }), new TableCell(new Label { Text = ValidString(license.Status.User.HostName) })),
          new TableRow(new TableCell(new Label { Text = "User:" }), new TableCell(new Label { Text = ValidString(license.Status.User.UserName) })),
          new TableRow(new TableCell(new Label { Text = "Date Assigned:" }), new TableCell(new Label { Text = ValidDate(license.Status.DateAssigned) })),
          new TableRow(new TableCell(new Label { Text = "Date Expires:" }), new TableCell(new Label { Text = ValidDate(license.Status.DateToExpireCheckOut) })),
        }
      };
      return new GroupBox { Text = "Usage", Content = layout };
    }

    Control DetailsControls(ZooLicense license)
    {
      var layout = new TableLayout
      {
        Padding = new Eto.Drawing.Padding(5),
        Spacing = new Eto.Drawing.Size(10, 5),
        Rows =
        {
          new TableRow(new TableCell(new Label { Text = "License ID:" }), new TableCell(new Label { Text = ValidString(license.Header.LicenseId.ToString())})),
          new TableRow(new TableCell(new Label { Text = "Product ID:" }), new TableCell(new Label { Text = ValidString(license.Header.ProductId.ToString())})),
        }
      };
      return new GroupBox { Text = "Details", Content = layout };
    }

    Control ButtonControl()
    {
      // Making Close the DefaultButton lets the Enter key trigger it; the handler closes the
      // dialog without setting a result.
      DefaultButton = new Button {Text = "Close"};
      DefaultButton.Click += (a, b) =>
      {
        Close();
      };
      var layout = new TableLayout
      {
        Padding = new Eto.Drawing.Padding(5, 10, 5, 5),
        Spacing = new Eto.Drawing.Size(5, 5),
        Rows =
        {
          new TableRow(null, DefaultButton, null)
        }
      };
      return layout;
    }

    /// <summary>
    /// Null or empty input shows "-". Doubling keeps the text literal: "R&amp;D" becomes
    /// "R&amp;&amp;D" and displays as R&amp;D.
    /// </summary>
    string ValidString(string str)
    {
      var rc = "-";
      if (!string.IsNullOrEmpty(str))
      {
        // These strings can have & embedded in them, which Eto turns into shortcuts
        if (str.IndexOf('&') >= 0)
          str = str.Replace("&", "&&");
        rc = str;
      }
      return rc;
    }

    /// <summary>
    /// Null shows "-". Otherwise the value is converted to local time, with Kind Unspecified
    /// treated as UTC by ToLocalTime, and formatted with the current culture's "g" pattern of short
    /// date plus short time.
    /// </summary>
    string ValidDate(DateTime? dt)
    {
      var rc = "-";
      if (dt != null)
      {
        var local = dt.Value.ToLocalTime();
        rc = local.ToString("g");
      }
      return rc;
    }
  }
}
