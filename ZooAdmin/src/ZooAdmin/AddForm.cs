/*
 * Dialog for entering a new license. A product dropdown, owner and organization boxes and a masked
 * key box are all two-way bound to an AddFormViewModel created over the given LicenseTable and set
 * as DataContext. The view model decides when Add is enabled and performs the add. On success the
 * dialog closes; otherwise it shows the view model's message with the numeric result code. A
 * TextChanging handler keeps typed or pasted keys within the mask length.
 */
namespace ZooAdmin
{
  using System;
  using Eto.Drawing;
  using Eto.Forms;
  using ZooCommon;
  using ZooAdmin.ViewModels;


  internal sealed class AddForm : Dialog
  {
    public AddForm(LicenseTable licenseTable)
    {
      Icon = Eto.Drawing.Icon.FromResource("ZooAdmin.Resources.Zoo.ico");
      Padding = new Padding(5);
      Resizable = false;
      Title = "Add License";
      WindowStyle = WindowStyle.Default;
      
      var view_model = new AddFormViewModel(licenseTable); 
      // The BindDataContext calls below resolve against this object, and OnAddButton later reads
      // it back from DataContext.
      DataContext = view_model;

      var product_type_dropdown = new DropDown();

      product_type_dropdown.DataStore = view_model.PluginTable;

      // Each item shows its ZooPluginHeader's ProductTitle, while the selection travels to the
      // view model as an index into PluginTable.
      product_type_dropdown.ItemTextBinding = Binding.Delegate<ZooPluginHeader, string>(m => m.ProductTitle);

      product_type_dropdown.SelectedIndexBinding.BindDataContext((AddFormViewModel m) => m.SelectedIndex, DualBindingMode.TwoWay);

      var owner_textbox = new TextBox
      {
        PlaceholderText = "required",
      };

      owner_textbox.TextBinding.BindDataContext((AddFormViewModel m) => m.RegisteredOwner, DualBindingMode.TwoWay);

      var organization_textbox = new TextBox
      {
        PlaceholderText = "required",
      };

      organization_textbox.TextBinding.BindDataContext((AddFormViewModel m) => m.RegisteredOrganization, DualBindingMode.TwoWay);

      var license_key_masked_textbox = new MaskedTextBox
      {
        Width = 300,
      };
      license_key_masked_textbox.TextBinding.BindDataContext((AddFormViewModel m) => m.LicenseKey, DualBindingMode.TwoWay);
      // The control's mask provider comes from the view model through a two-way binding, so the
      // view model controls the accepted key format.
      license_key_masked_textbox.BindDataContext(c => c.Provider, (AddFormViewModel m) => m.MaskedTextProvider, DualBindingMode.TwoWay);
      license_key_masked_textbox.TextChanging += (sender, args) =>
      {
        var control = sender as MaskedTextBox;
        if (control == null)
          return;

        // A null or empty TextMask gives 0, which turns the length check off entirely.
        var mask_count = view_model.TextMask?.Length ?? 0;
        // This is the length of the inserted text plus the caret position. With a 20-character
        // mask, the caret at 18 and "ABC" pasted, the value is 21, which exceeds 20 and triggers
        // the branch.
        var effective_length = args.Text.Length + control.CaretIndex;
        if (mask_count > 0 && (effective_length > mask_count))
        {
          // The overlong edit is cancelled and the whole proposed text is set trimmed, so pasted
          // keys with surrounding spaces can still fit.
          control.Text = args.NewText.Trim();
          args.Cancel = true;
        }
      };


      Button add_button = new Button();
      add_button.Text = "Add";
      DefaultButton = add_button;
      // Add stays disabled until the view model reports DefaultButtonEnabled as true.
      DefaultButton.Bind(c => c.Enabled, view_model, m => m.DefaultButtonEnabled);
      DefaultButton.Click += (sender, e) => 
      {
        OnAddButton();
      };

      Button close_button = new Button();
      close_button.Text = "Close";
      // Assigning AbortButton makes Close the dialog's cancel action as well as the button's
      // click.
      AbortButton = close_button;
      AbortButton.Click += (sender, e) =>
      {
        Close();
      };

      var button_row = new TableLayout
      {
        Padding = new Padding(5, 10, 5, 5),
        Spacing = new Size(5, 5),
        Rows = { new TableRow(
            null,
            DefaultButton,
            AbortButton,
            null
          )}
      };

      var text_layout = new TableLayout
      {
        Padding = new Padding(5),
        Spacing = new Size(5, 5),
        Rows =
        {
          new TableRow( new Label { Text = "Product type:" } ),
          new TableRow( product_type_dropdown),
          new TableRow( new Label { Text = "Registered owner:" } ),
          new TableRow( owner_textbox ),
          new TableRow( new Label { Text = "Registered organization:" } ),
          new TableRow( organization_textbox ),
          new TableRow( new Label { Text = "Product license code or CD key:"}),
          new TableRow( license_key_masked_textbox ),
          new TableRow( button_row ),
        }
      };

      Content = text_layout;
    }

    public void OnAddButton()
    {
      // If DataContext holds anything other than an AddFormViewModel, the cast yields null and
      // clicking Add does nothing.
      var view_model = this.DataContext as AddFormViewModel;
      if (view_model != null)
      {
        var result = view_model.TryAddLicense();

        if (result == AddLicenseResult.Success)
        {
          this.Close();
        }
        else
        {
          var message = view_model.FormatMessage(result);
          // An empty message suppresses the error box, but the dialog still stays open because the
          // add did not succeed.
          if (!String.IsNullOrEmpty(message))
          {
            // The result is cast to int, so the appended code is the enum's underlying value.
            var error = $"{message}\nCode: {(int)result}";
            MessageBoxHelpers.ShowOkError(this, error);      
          }
        }
      }
    }
  }
}
