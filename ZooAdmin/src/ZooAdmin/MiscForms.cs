/*
 * Builds the Options dialog and the layout helper it uses. TableWithHeaders records headers and
 * data rows in call order. RenderTableLayout turns them into an outer layout where each header
 * takes its own row and each run of data rows after it goes into a padded subtable. Once that
 * layout has loaded, ResizeTables is queued to match column widths across subtables. OptionsForm
 * binds every control two-way to an OptionsFormViewModel built from the config, arranges them with
 * TableWithHeaders above a button row, and closes with Ok only after the listen address passes
 * validation.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ZooPlugin;
using ZooCommon;
using ZooAdmin.ViewModels;
using System.Net;
namespace ZooAdmin
{
    /// <summary>
    /// Rows must be added before RenderTableLayout is called. Rendering sets parentTable and fills
    /// subTables, and ResizeTables later reads both.
    /// </summary>
    class TableWithHeaders
    {
        // Holds a list of rows and sub-tables.  Essentially a row is either a row or a table that resets the grid
        private List<object> rows = new List<object>();

        // Hold the parent layout that  holds all the tables and rows

        private TableLayout parentTable;

        // Overall column span for table
        private int m_column_count = 2;

        /// <summary>
        /// List of subtables needing column alignment
        /// </summary>
        private List<TableLayout> subTables = new List<TableLayout>();

        /// <summary>
        /// Indentation of header table
        /// </summary>
        public Padding HeaderPadding { get; set; } = new Padding(20, 0, 0, 15);

        /// <summary>
        /// Spacing between rows
        /// </summary>

        public Size RowSpacing { get; set; } = new Size(5, 5);

        /// <summary>
        /// columnCount only limits how many cells AddDataRow accepts. With 2, a call with three
        /// cells throws.
        /// </summary>
        public TableWithHeaders(int columnCount)
        {
            m_column_count = columnCount;
        }
        /// <summary>
        /// Add a header that starts a new column alignment..
        /// </summary>
        /// <param name="headerControl"></param>
        public void AddHeader(Control  headerControl)
        {
            // A header is stored as a bare control, not a TableRow, and that is what closes the
            // current subtable during rendering.
            rows.Add(headerControl);
        }

        public void AddHeader(string headerText)
        {
            rows.Add(new Label { Text = headerText });
        }

        /// <summary>
        /// A row may have fewer cells than columns. The length check runs before anything is added,
        /// so a rejected call leaves rows unchanged.
        /// </summary>
        public void AddDataRow( params Control [] cells)
        {
            TableRow row = new TableRow();
            if (cells.Length > m_column_count)
            {
                throw new ArgumentException("More parameters than columns");
            }

            foreach (Control tc in cells)
            {
                if (tc.GetType() == typeof(TableCell))
                {
                    row.Cells.Add((TableCell)tc);
                }
                else
                {
                    row.Cells.Add(new TableCell(tc));
                }
            }
            rows.Add(row);
        }

        /// <summary>
        /// Example: header A, row1, row2, header B, row3 renders as outer rows [A], [subtable:
        /// row1, row2], [B], [subtable: row3]. Each subtable sits alone in the single cell of its
        /// outer row.
        /// </summary>
        public TableLayout RenderTableLayout()
        {
            parentTable = new TableLayout();
            parentTable.Spacing = new Size(RowSpacing);
            // Null means no subtable is open, so the next data row starts a new one.
            TableLayout currentTable = null;

            foreach (object row in rows)
            {
                // If it is a row, put it in the current table
                if (row.GetType() == typeof(TableRow))
                {
                    // create table row on first header row.
                    if (currentTable == null)
                    {
                        // wrap header control in table
                        currentTable = new TableLayout();
                        // HeaderPadding indents the data rows under their header. The default is
                        // 20 on the left and 15 below.
                        currentTable.Padding = HeaderPadding;
                        currentTable.Spacing = new Size(RowSpacing);
                        TableRow tableHolder = new TableRow();
                        tableHolder.Cells.Add(currentTable);
                        parentTable.Rows.Add(tableHolder);
                        // Only tables recorded here take part in column alignment.
                        subTables.Add(currentTable);
                    }
                    currentTable.Rows.Add(row as TableRow);
                }
                else
                {
                    // control - start new subtable
                    currentTable = null;
                    // currentTable was reset to null just above, so any data row after this header
                    // opens a fresh subtable.
                    TableRow tblRow = new TableRow();
                    tblRow.Cells.Add(row as Control);
                    parentTable.Rows.Add(tblRow);
                }
            }
          
            // Control widths are not known until the layout has loaded, so alignment waits for
            // this event.
            parentTable.LoadComplete += TableLoadComplete;

            return parentTable;
        }

        /// <summary>
        /// Find the longest control in each column in a subtable
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        private Dictionary<int,Control> GetWidestTableControls( TableLayout table )
        {
            // For each column index, keeps the control with the largest Width over all rows. Only
            // a strictly wider control replaces the stored one, so on a tie the first one stays.
            // Cells with no control are skipped, so a column with no controls gets no key.
            // Example: widths 80 then 120 in column 0 keep the 120-wide control.
            Dictionary<int, Control> longestControlForColumn = new Dictionary<int, Control>();

            foreach (TableRow tr in table.Rows)
            {
                for (int i = 0; i < tr.Cells.Count; i ++ )
                {
                    Control ctrl = tr.Cells[i].Control;
                    if (ctrl == null)
                        continue;
                    if (longestControlForColumn.ContainsKey(i))
                    {
                        if ( longestControlForColumn[i].Width < ctrl.Width )
                        {
                            longestControlForColumn[i] = ctrl;
                        }
                    }
                    else
                    {
                        longestControlForColumn[i] = ctrl;
                    }
                }
            }

            return longestControlForColumn;
        }

        /// <summary>
        /// For each column index, takes the widest control found in any subtable and gives that
        /// width to the first-row control of every subtable. It then widens the first outer row and
        /// the parent container by the summed column maxima minus the largest per-subtable sum.
        /// Example: subtables {0:100, 1:50} (sum 150) and {0:80, 1:90} (sum 170) give maxima 100 +
        /// 90 = 190, so extraWidth is 190 - 170 = 20.
        /// </summary>
        private void ResizeTables()
        {
            // Extract all table widths
            List<Dictionary<int, Control>> controlWidths = new List<Dictionary<int, Control>>();
            // the grand layout
            Dictionary<int, int> combinedMaximum = new Dictionary<int, int>();

            // cache total widths to determine realignment
            Dictionary<int, int> tableWidths = new Dictionary<int, int>();
            for ( int i = 0; i < subTables.Count; i ++ )
            {
                TableLayout table = subTables[i];
                Dictionary < int,Control> columnWidth = GetWidestTableControls(table);
                foreach ( int column in columnWidth.Keys)
                {
                    int currentWidth = 0;
                    if ( combinedMaximum.ContainsKey(column) )
                    {
                        currentWidth = combinedMaximum[column];
                    }
                    // Running maximum of each column over all subtables seen so far.
                    combinedMaximum[column] = Math.Max(currentWidth, columnWidth[column].Width);

                    if (!tableWidths.ContainsKey(i))
                        tableWidths[i] = 0;
                    // Per-subtable total of its widest controls. These sums are compared later to
                    // find how much wider the aligned layout becomes.
                    tableWidths[i] += columnWidth[column].Width;

                }
                controlWidths.Add(columnWidth);
            }

            for ( int i = 0; i < subTables.Count; i ++ )
            {
                // Only the first row of each subtable is resized. A subtable is created only when
                // a data row is added to it, so Rows[0] exists.
                TableRow headerRow = subTables[i].Rows[0];
                for ( int colIndex = 0; colIndex < headerRow.Cells.Count;colIndex ++)
                {
                    headerRow.Cells[colIndex].Control.Width =  combinedMaximum[colIndex];
                }
            }

            int key_totals = 0;
            foreach (int x in combinedMaximum.Values)
            {
                key_totals += x;
            }
            int ilargest = 0;
            foreach ( int s in tableWidths.Values )
            {
                ilargest = Math.Max(s, ilargest);
            }

            // Positive when aligned columns are wider than the widest subtable was on its own.
            int extraWidth = key_totals - ilargest;
            // Rows[0] is the first rendered outer row, which is the header if AddHeader was called
            // first.
            parentTable.Rows[0].Cells[0].Control.Width += extraWidth;

            Container parent = parentTable.Parent;
            // The container holding the rendered layout is grown by the same amount so the wider
            // columns fit.
            parent.Width = parent.Width + extraWidth;
        }

        /// <summary>
        /// AsyncInvoke queues ResizeTables on the UI thread to run after the current load handling
        /// finishes, when widths have been measured.
        /// </summary>
        private void TableLoadComplete(object sender, EventArgs e)
        {
            // Queue an event to resize the controls.
            Application.Instance.AsyncInvoke (  ResizeTables );
        }
    }
    
    
    
    /// <summary>
    /// Modal options dialog whose result is Ok or Cancel. Its edits go straight into the view model
    /// through two-way bindings.
    /// </summary>
    sealed class OptionsForm :  Dialog<DialogResult>
    {

        public OptionsForm(ZooServiceConfig config)
        {
            this.Icon = Icon.FromResource("ZooAdmin.Resources.Zoo.ico");
            this.Padding = new Padding(5);
            this.Resizable = false;
            // Starts as Cancel, so closing the window any way other than a successful OK returns
            // Cancel.
            this.Result = DialogResult.Cancel;
            this.Title = "Options";
            this.WindowStyle = WindowStyle.Default;

            // Every binding below resolves against this DataContext.
            OptionsFormViewModel viewModel = new OptionsFormViewModel(config);
            DataContext = viewModel;
            // Two columns: a label or checkbox on the left, and its editor on the right.
            TableWithHeaders table = new TableWithHeaders(2);
            table.AddHeader("General");

            // The spinner is limited to the range given by the ZooServiceConfig constants.
            NumericStepper recoveryAttemptSpinner = new NumericStepper
            {
                MinValue = ZooServiceConfig.MIN_RECOVERY_ATTEMPTS,
                MaxValue = ZooServiceConfig.MAX_RECOVERY_ATTEMPTS
            };
            recoveryAttemptSpinner.ValueBinding.BindDataContext((OptionsFormViewModel m) => m.RecoveryAttempts, DualBindingMode.TwoWay);
            table.AddDataRow(new Label { Text = "Recover orphaned licenses after (minutes)" }, recoveryAttemptSpinner);

            CheckBox enableUsageTracking = new CheckBox { Text = "Enable license usage tracking" };
            enableUsageTracking.CheckedBinding.BindDataContext<OptionsFormViewModel>(m => m.UsageTrackingEnabled, DualBindingMode.TwoWay);
            


            EnumDropDown<UsageTrackingEnum> usageTrackingValue = new EnumDropDown<UsageTrackingEnum>();
            // Bound to the selected index rather than the enum value, so UsageTrackingType holds a
            // position in the drop-down's item list.
            usageTrackingValue.SelectedIndexBinding.BindDataContext((OptionsFormViewModel m) => m.UsageTrackingType, DualBindingMode.TwoWay);

            // Enabled follows EnableUsageTrackingTypeControl, so the view model decides when the
            // drop-down can be edited.
            usageTrackingValue.BindDataContext((EnumDropDown<UsageTrackingEnum> c) => c.Enabled, (OptionsFormViewModel m) => m.EnableUsageTrackingTypeControl, DualBindingMode.TwoWay);
            
            table.AddDataRow(enableUsageTracking, usageTrackingValue);


            DropDown cboIpaddresses = new DropDown();

            // Items come from IpAddressList. The selected key is written to ListenOnIpAddress,
            // which OnDefaultButton validates.
            cboIpaddresses.BindDataContext(c => c.DataStore, (OptionsFormViewModel m) => m.IpAddressList, DualBindingMode.TwoWay);
            cboIpaddresses.SelectedKeyBinding.BindDataContext((OptionsFormViewModel m) => m.ListenOnIpAddress,DualBindingMode.TwoWay);

            table.AddDataRow(new Label { Text = "Bind to IP Address:" }, cboIpaddresses);

            CheckBox licenseCheckoutEnabled = new CheckBox { Text = "Enable license check out" };
            licenseCheckoutEnabled.CheckedBinding.BindDataContext<OptionsFormViewModel>(m => m.LicenseCheckOutEnabled,DualBindingMode.TwoWay);
            // Added as a header, so it closes the General subtable and the checkout row below goes
            // into a new one.
            table.AddHeader(licenseCheckoutEnabled);


            CheckBox maxLicenseCheckOutInterval = new CheckBox { Text = "Limit checkout duration (days)" };
            maxLicenseCheckOutInterval.CheckedBinding.BindDataContext<OptionsFormViewModel>(m => m.LicenseCheckOutLimited,DualBindingMode.TwoWay);

            maxLicenseCheckOutInterval.BindDataContext(c=>c.Enabled, (OptionsFormViewModel m)=>m.EnableLicenseCheckOutLimitedControl,DualBindingMode.TwoWay);

            NumericStepper licenseCheckoutIntervalSpinner = new NumericStepper
            {
                MinValue = ZooServiceConfig.MIN_CHECKOUT_INTERVAL,
                MaxValue = ZooServiceConfig.MAX_CHECKOUT_INTERVAL
            };
            licenseCheckoutIntervalSpinner.ValueBinding.BindDataContext((OptionsFormViewModel m) => m.LicenseCheckOutInterval, DualBindingMode.TwoWay);
            
            // Both checkout controls take their Enabled state from separate view model flags.
            licenseCheckoutIntervalSpinner.BindDataContext(c => c.Enabled, (OptionsFormViewModel m) => m.EnableLicenseCheckOutIntervalControl, DualBindingMode.TwoWay);

            table.AddDataRow(maxLicenseCheckOutInterval, licenseCheckoutIntervalSpinner);

            TableLayout layout = new TableLayout();
            layout.Padding = new Padding(5);
            layout.Spacing = new Size(5, 5);
            // The rendered table's parent becomes this layout, which ResizeTables later widens.
            layout.Rows.Add(new TableRow(table.RenderTableLayout()));
            layout.Rows.Add(new TableRow(ButtonControls()));

            Content = layout;
        }


        public void OnDefaultButton()
        {
            OptionsFormViewModel viewModel = DataContext as OptionsFormViewModel;
            if ( viewModel != null )
            {
                viewModel.CollectValues();
            }

            if ( string.IsNullOrWhiteSpace(viewModel.ListenOnIpAddress))
            {
                viewModel.ListenOnIpAddress = "All";
            }
            IPAddress address;
            // The comparison ignores case, so "ALL" also skips parsing.
            if ( string.Compare(viewModel.ListenOnIpAddress, "All", StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                if ( ! IPAddress.TryParse(viewModel.ListenOnIpAddress, out address ))
                {
                    MessageBox.Show(this, string.Format("'{0}' is not a valid IPv4 or IPv6 address.", viewModel.ListenOnIpAddress), MessageBoxButtons.OK, MessageBoxType.Error);
                    return;
                }
            }
            // The caller of the dialog receives Ok.
            Close(DialogResult.Ok);
        }

        /// <summary>
        /// Builds a grouped "License Recovery" box. The recovery spinner sits between two labels
        /// and is bound to the same RecoveryAttempts property as the constructor's spinner.
        /// </summary>
        private Control LicenseRecoveryControls()
        {
            NumericStepper recoveryAttemptSpinner = new NumericStepper
            {
                MinValue = ZooServiceConfig.MIN_RECOVERY_ATTEMPTS,
                MaxValue = ZooServiceConfig.MAX_RECOVERY_ATTEMPTS
            };
            recoveryAttemptSpinner.ValueBinding.BindDataContext((OptionsFormViewModel m) => m.RecoveryAttempts, DualBindingMode.TwoWay);

            TableLayout recoveryLayout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                    {
                        new TableRow
                        {
                            Cells =
                            {
                                new Label {Text = "Recover orphaned licenses after"},
                                recoveryAttemptSpinner,
                                new Label {Text = "minutes"}
                            }
                        }
                    }
            };

            // Wraps the inner row in a padded table so the group box content has a margin.
            TableLayout table = new TableLayout
            {
                Padding = new Padding(5),
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow
                    {
                        Cells =
                        {
                            recoveryLayout
                        }
                    }
                }
            };

            return new GroupBox { Text = "License Recovery", Content = table };
        }

        /// <summary>
        /// Builds a grouped "License Check Out" box with the same checkout bindings as the
        /// constructor. The listen address here is edited in a free-text box instead of a
        /// drop-down.
        /// </summary>
        private Control LicenseCheckOutControls()
        {
            // License Check Out

            CheckBox licenseCheckoutEnabled = new CheckBox { Text = "Enable license check out" };
            licenseCheckoutEnabled.CheckedBinding.BindDataContext<OptionsFormViewModel>(m => m.LicenseCheckOutEnabled,DualBindingMode.TwoWay);
            CheckBox maxLicenseCheckOutInterval = new CheckBox { Text = "Enable limited license check out" };
            maxLicenseCheckOutInterval.CheckedBinding.BindDataContext<OptionsFormViewModel>(m => m.LicenseCheckOutLimited, DualBindingMode.TwoWay);

            maxLicenseCheckOutInterval.BindDataContext(c => c.Enabled, (OptionsFormViewModel m) => m.EnableLicenseCheckOutLimitedControl, DualBindingMode.TwoWay);

            NumericStepper licenseCheckoutIntervalSpinner = new NumericStepper
            {
                MinValue = ZooServiceConfig.MIN_CHECKOUT_INTERVAL,
                MaxValue = ZooServiceConfig.MAX_CHECKOUT_INTERVAL
            };
            licenseCheckoutIntervalSpinner.ValueBinding.BindDataContext((OptionsFormViewModel m) => m.LicenseCheckOutInterval, DualBindingMode.TwoWay);
            licenseCheckoutIntervalSpinner.BindDataContext(c => c.Enabled, (OptionsFormViewModel m) => m.EnableLicenseCheckOutIntervalControl, DualBindingMode.TwoWay);

            TextBox listenOnIp = new TextBox();
            listenOnIp.BindDataContext(  c=>c.Text, (OptionsFormViewModel m)=>m.ListenOnIpAddress, DualBindingMode.TwoWay);

            TableLayout checkOutLayout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow
                    {
                        // The string and the text box after this row each become a row of their
                        // own.
                        Cells =
                        {
                            new Label {Text = "Limit license check out to"},
                            licenseCheckoutIntervalSpinner,
                            new Label {Text = "days"}
                        }
                    },
                    "Listen on IP:",
                    listenOnIp
                }
            };


            TableLayout table = new TableLayout
            {
                Padding = new Padding(5),
                Spacing = new Size(5, 5),
                Rows =
                {
                   
                    new TableRow
                    {
                        Cells =
                        {
                            licenseCheckoutEnabled
                        }
                    },
                    new TableRow
                    {
                        Cells =
                        {
                            maxLicenseCheckOutInterval
                        }
                    },
                    new TableRow
                    {
                        Cells =
                        {
                            checkOutLayout
                        }
                    },
                }
            };

            return new GroupBox { Text = "License Check Out", Content = table };
        }

        /// <summary>
        /// Builds a grouped "Usage Tracking" box with the checkbox above the drop-down. Both use
        /// the same bindings as the constructor.
        /// </summary>
        private Control UsageTrackingControls()
        {
            // Usage Tracking 
            CheckBox enableUsageTracking = new CheckBox { Text = "Enable license usage tracking" };
            enableUsageTracking.CheckedBinding.BindDataContext<OptionsFormViewModel>(m=>m.UsageTrackingEnabled,DualBindingMode.TwoWay);

            EnumDropDown<UsageTrackingEnum> usageTrackingValue = new EnumDropDown<UsageTrackingEnum>();
            usageTrackingValue.SelectedIndexBinding.BindDataContext((OptionsFormViewModel m) => m.UsageTrackingType, DualBindingMode.TwoWay);
            usageTrackingValue.BindDataContext((EnumDropDown<UsageTrackingEnum> c) => c.Enabled, (OptionsFormViewModel m) => m.EnableUsageTrackingTypeControl, DualBindingMode.TwoWay);



            TableLayout table = new TableLayout
            {
                Padding = new Padding(5),
                Spacing = new Size(5, 5),
                Rows =
                   {

                    new TableRow
                    {
                        Cells =
                        {
                           enableUsageTracking
                        }
                    },
                    new TableRow
                    {
                        Cells =
                        {
                           usageTrackingValue
                        }
                    }
                }
            };

            return new GroupBox { Text = "Usage Tracking", Content = table };

        }

        /// <summary>
        /// Creates the dialog's button row. Assigning DefaultButton and AbortButton lets Eto
        /// trigger OK on Enter and Cancel on Escape.
        /// </summary>
        private Control ButtonControls()
        {
            DefaultButton = new Button { Text = "OK" };
            // OK only closes the dialog if OnDefaultButton's validation passes.
            DefaultButton.Click += (sender, e) =>OnDefaultButton();
            
            AbortButton = new Button { Text = "Cancel" };
            AbortButton.Click += (sender, e) => Close(DialogResult.Cancel);

            Button defaultsButton = new Button { Text = "Defaults" };
            // Defaults calls DefaultValues on the view model and leaves the dialog open.
            defaultsButton.Click += (sender, e) => ((OptionsFormViewModel)DataContext).DefaultValues();

            TableLayout buttons = new TableLayout
            {
                Padding = new Padding(5, 10, 5, 5),
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow
                    {
                        Cells =
                        {
                            null, // needed for spacing
                            DefaultButton,
                            AbortButton,
                            defaultsButton,
                            null // needed for spacing

                        }
                    }
                }
            };
            return buttons;
        }

        /// <summary>
        /// EventHandler-shaped version of the OK button's action.
        /// </summary>
        private void onOk(object sender, EventArgs e)
        {
            OnDefaultButton();
        }

        /// <summary>
        /// EventHandler-shaped version of the Cancel button's action.
        /// </summary>
        private void onCancel(object sender, EventArgs e)
        {
            Close(DialogResult.Cancel);
        }

        /// <summary>
        /// EventHandler-shaped version of the Defaults button's action.
        /// </summary>
        private void onDefault(object sender, EventArgs e)
        {
            ((OptionsFormViewModel)DataContext).DefaultValues();
        }
    }
    

    
}
