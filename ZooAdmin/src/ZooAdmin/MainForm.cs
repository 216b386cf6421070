/*
 * Builds the administrator's main window. It shows a tree grid of license rows, with a menu bar
 * and a toolbar whose commands all pass through to a MainFormViewModel. The constructor creates
 * the view model and makes it the DataContext before any binding is made. It then has the view
 * model build its LicenseTable for the grid, adds the grid columns, creates the shared commands,
 * and only after that builds the menus and toolbar that use those commands. Enabled states and
 * images come from the view model through one-way bindings. Clicking a column header changes the
 * sort on the shared LicenseTable and reloads the grid, and closing the window runs the update
 * command first.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.ServiceProcess;
using Eto.Drawing;
using Eto.Forms;
using ZooAdmin.ViewModels;
using ZooCommon;

namespace ZooAdmin
{
  /// <summary>
  /// Main window. All command logic lives in the view model held as DataContext; this class only
  /// builds and wires the UI.
  /// </summary>
  public sealed class MainForm : Form
  {
    #region Properties

    /// <summary>
    /// The grid that InitializeGridView stores. OnGridViewColumnHeaderClick reassigns its DataStore
    /// and reloads it.
    /// </summary>
    private TreeGridView TreeGridView { get; set; }

    /// <summary>
    /// Each Command is created once in CreateCommands. A menu item and a toolbar button can share
    /// one of them, so both follow the same Enabled binding and run the same handler.
    /// </summary>
    private Command m_about_command;
    private Command m_add_command;
    private Command m_delete_command;
    private Command m_events_command;
    private Command m_export_command;
    private Command m_help_command;
    private Command m_home_command;
    private Command m_options_command;
    private Command m_properties_command;
    private Command m_recover_command;
    private Command m_refresh_command;
    private Command m_start_command;
    private Command m_stop_command;
    private Command m_update_command;
    private Command m_usage_command;
    private Command m_quit_command;

    /// <summary>
    /// Same table the view model created. It is stored only when InitializeGridView gets non-null
    /// arguments, and the header-click handler reads it without a null check.
    /// </summary>
    private LicenseTable LicenseTable { get; set; }

    /// <summary>
    /// Has no storage of its own; reads and writes go straight to ServiceHelpers.CoreDebug, so
    /// every instance shares the value.
    /// </summary>
    public static bool CoreDebug
    {
      get => ServiceHelpers.CoreDebug;
      set => ServiceHelpers.CoreDebug = value;
    }

    /// <summary>
    /// The same object is assigned to DataContext; the bindings read it from there rather than
    /// through this property.
    /// </summary>
    private MainFormViewModel m_view_model { get; set; }

    #endregion

    #region Constructors

    public MainForm()
    {
      ClientSize = new Size(800, 600);
      Icon = Icon.FromResource("ZooAdmin.Resources.Zoo.ico");
      Style = "Main";
      Title = MainFormTitle();

      // DataContext must be set before CreateCommands, CreateMenuBar and CreateToolBar. Their
      // BindDataContext calls bind to it, and CreateToolBar casts it directly.
      m_view_model = new MainFormViewModel(this);
      DataContext = m_view_model;

      var gridView = new TreeGridView();
      // Must run before InitializeGridView, which reads m_view_model.LicenseTable. If that is
      // still null, the grid gets no store and no columns.
      m_view_model.CreateLicenseTable(gridView);
      InitializeGridView(gridView, m_view_model.LicenseTable);

      var tableLayout = new TableLayout();
      tableLayout.Rows.Add(new TableRow(gridView));
      Content = tableLayout;

      // Commands come first because the menu and toolbar items are built from the m_*_command
      // fields; built earlier, they would get null commands.
      CreateCommands();
      CreateMenuBar();
      CreateToolBar();

      // Runs after every binding exists, so the first load of data and enabled states reaches the
      // controls.
      m_view_model.OnRefreshCommand();
    }

    #endregion

    #region Overrides

    protected override void OnClosing(CancelEventArgs e)
    {
      // Runs the update command before base.OnClosing raises Closing, so it runs even if a handler
      // then cancels the close.
      m_view_model.OnUpdateCommand();

      base.OnClosing(e);
    }

    #endregion

    #region Implementations

    /// <summary>
    /// Does nothing if either argument is null, leaving TreeGridView and LicenseTable unset.
    /// </summary>
    private void InitializeGridView(TreeGridView gridView, LicenseTable licenseTable)
    {
      if (gridView == null || licenseTable == null)
        return;

      gridView.AllowColumnReordering = false;
      gridView.AllowMultipleSelection = true;
      // Takes the item collection as it is now; a sort change later assigns it again.
      gridView.DataStore = licenseTable.TreeGridItems;
      gridView.Size = ClientSize;
      gridView.CellDoubleClick += (sender, e) => OnGridViewCellDoubleClick();
      gridView.ColumnHeaderClick += (sender, e) => OnGridViewColumnHeaderClick(e.Column);

      LicenseTable = licenseTable;
      TreeGridView = gridView;

      // One grid column for each enum value whose name does not start with "Hidden", added in
      // Enum.GetValues order, which is by numeric value.
      foreach (LicenseTableColumn licenseTableColumn in Enum.GetValues(typeof(LicenseTableColumn)))
      {
        if (licenseTableColumn.ToString().StartsWith("Hidden"))
          continue;

        // The header text comes from GetDescription. OnGridViewColumnHeaderClick finds the column
        // by comparing GetEnumDescription against this text, so both must give the same string for
        // a header click to sort.
        gridView.Columns.Add(new GridColumn
        {
          HeaderText = licenseTableColumn.GetDescription(),
          DataCell = new CustomCell
          {
            CreateCell = (args) =>
            {
              var label = new Label();
              // The enum's integer value is the column index into each row, so hidden values still
              // take up index positions. For example, if a visible column has the value 3, the
              // label shows row column 3, whatever its place in the grid. Each foreach pass
              // captures its own licenseTableColumn, so each cell binds its own index.
              label.TextBinding.BindDataContext(new ColumnBinding<string>((int) licenseTableColumn), DualBindingMode.OneWay);
              return new Panel { Padding = new Padding(5, 1), Content = label };
            }
          },
          Sortable = true,
          Editable = false
        });
      }
    }

    /// <summary>
    /// Each command's Executed handler calls the matching view-model method, and its Enabled
    /// property follows the matching *CommandEnabled property one way. Parent = this ties the
    /// command to this form.
    /// </summary>
    private void CreateCommands()
    {
      m_about_command = new Command { Parent = this };
      m_about_command.Executed += (sender, e) => ViewModel().OnAboutCommand();
      m_about_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.AboutCommandEnabled, DualBindingMode.OneWay);

      m_add_command = new Command { Parent = this };
      m_add_command.Executed += (sender, e) => ViewModel().OnAddCommand();
      m_add_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.AddCommandEnabled, DualBindingMode.OneWay);

      m_delete_command = new Command { Parent = this };
      m_delete_command.Executed += (sender, e) => ViewModel().OnDeleteCommand();
      m_delete_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.DeleteCommandEnabled, DualBindingMode.OneWay);

      m_events_command = new Command { Parent = this };
      m_events_command.Executed += (sender, e) => ViewModel().OnEventsCommand();
      m_events_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.EventsCommandEnabled, DualBindingMode.OneWay);

      m_export_command = new Command { Parent = this };
      m_export_command.Executed += (sender, e) => ViewModel().OnExportCommand();
      m_export_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.ExportCommandEnabled, DualBindingMode.OneWay);

      m_help_command = new Command { Parent = this };
      m_help_command.Executed += (sender, e) => ViewModel().OnHelpCommand();
      m_help_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.HelpCommandEnabled, DualBindingMode.OneWay);

      m_home_command = new Command { Parent = this };
      m_home_command.Executed += (sender, e) => ViewModel().OnHomeCommand();
      m_home_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.HomeCommandEnabled, DualBindingMode.OneWay);

      m_options_command = new Command { Parent = this };
      m_options_command.Executed += (sender, e) => ViewModel().OnOptionsCommand();
      m_options_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.OptionsCommandEnabled, DualBindingMode.OneWay);

      m_properties_command = new Command { Parent = this };
      m_properties_command.Executed += (sender, e) => ViewModel().OnPropertiesCommand();
      m_properties_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.PropertiesCommandEnabled, DualBindingMode.OneWay);

      m_recover_command = new Command { Parent = this };
      m_recover_command.Executed += (sender, e) => ViewModel().OnRecoverCommand();
      m_recover_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.RecoverCommandEnabled, DualBindingMode.OneWay);

      m_refresh_command = new Command { Parent = this };
      m_refresh_command.Executed += (sender, e) => ViewModel().OnRefreshCommand();
      m_refresh_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.RefreshCommandEnabled, DualBindingMode.OneWay);

      m_start_command = new Command { Parent = this };
      m_start_command.Executed += (sender, e) => ViewModel().OnStartCommand();
      m_start_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.StartCommandEnabled, DualBindingMode.OneWay);

      m_stop_command = new Command { Parent = this };
      m_stop_command.Executed += (sender, e) => ViewModel().OnStopCommand();
      m_stop_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.StopCommandEnabled, DualBindingMode.OneWay);

      m_update_command = new Command { Parent = this };
      m_update_command.Executed += (sender, e) => ViewModel().OnUpdateCommand();
      m_update_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.UpdateCommandEnabled, DualBindingMode.OneWay);

      m_usage_command = new Command { Parent = this };
      m_usage_command.Executed += (sender, e) => ViewModel().OnUsageCommand();
      m_usage_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.UsageCommandEnabled, DualBindingMode.OneWay);

      m_quit_command = new Command { Parent = this };
      m_quit_command.Executed += (sender, e) => ViewModel().OnQuitCommand();
      m_quit_command.BindDataContext(c => c.Enabled, (MainFormViewModel m) => m.QuitCommandEnabled, DualBindingMode.OneWay);

      // Local function that reads DataContext at execution time, so a replaced DataContext is
      // used. The cast throws if DataContext is not a MainFormViewModel.
      MainFormViewModel ViewModel() => (MainFormViewModel) DataContext;
    }

    /// <summary>
    /// Wraps the shared commands in menu items with text and shortcuts, binds each image to the
    /// view model, and groups them into five menus.
    /// </summary>
    private void CreateMenuBar()
    {
      var about_command = new ButtonMenuItem(m_about_command) { Text = "About Zoo..." };
      about_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.AboutCommandImage, DualBindingMode.OneWay);

      var add_command = new ButtonMenuItem(m_add_command) { Text = "Add..." };
      add_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.AddCommandImage, DualBindingMode.OneWay);

      var delete_command = new ButtonMenuItem(m_delete_command) { Text = "Delete" };
      delete_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.DeleteCommandImage, DualBindingMode.OneWay);

      var events_command = new ButtonMenuItem(m_events_command) { Text = "Event Viewer..." };
      events_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.EventsCommandImage, DualBindingMode.OneWay);

      var export_command = new ButtonMenuItem(m_export_command) { Text = "Export..." };
      export_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.ExportCommandImage, DualBindingMode.OneWay);

      var help_command = new ButtonMenuItem(m_help_command) { Text = "Contents", Shortcut = Keys.F1 };
      help_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.HelpCommandImage, DualBindingMode.OneWay);

      var home_command = new ButtonMenuItem(m_home_command) { Text = "Zoo Web Site" };
      home_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.HomeCommandImage, DualBindingMode.OneWay);

      var options_command = new ButtonMenuItem(m_options_command) { Text = "Options..." };
      options_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.OptionsCommandImage, DualBindingMode.OneWay);

      var properties_command = new ButtonMenuItem(m_properties_command) { Text = "Properties..." };
      properties_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.PropertiesCommandImage, DualBindingMode.OneWay);

      // This is the Recover item, even though the variable is named repair.
      var repair_command = new ButtonMenuItem(m_recover_command) { Text = "Recover" };
      repair_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.RecoverCommandImage, DualBindingMode.OneWay);

      var refresh_command = new ButtonMenuItem(m_refresh_command) { Text = "Refresh", Shortcut = Keys.F5 };
      refresh_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.RefreshCommandImage, DualBindingMode.OneWay);

      var start_command = new ButtonMenuItem(m_start_command) { Text = "Start" };
      start_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.StartCommandImage, DualBindingMode.OneWay);

      var stop_command = new ButtonMenuItem(m_stop_command) { Text = "Stop" };
      stop_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.StopCommandImage, DualBindingMode.OneWay);

      var usage_command = new ButtonMenuItem(m_usage_command) { Text = "Usage Tracking..." };
      usage_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.UsageCommandImage, DualBindingMode.OneWay);

      // The label reads "Quit..." on macOS and "Exit..." on other platforms.
      var quit_command = new ButtonMenuItem(m_quit_command) { Text = Application.Instance.Platform.IsMac ? "Quit..." : "Exit..." };
      quit_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.QuitCommandImage, DualBindingMode.OneWay);

      var file_menu = new ButtonMenuItem { Text = "&File" };
      file_menu.Items.Add(export_command);

      var edit_menu = new ButtonMenuItem { Text = "&Edit" };
      edit_menu.Items.Add(add_command);
      edit_menu.Items.Add(delete_command);
      edit_menu.Items.Add(new SeparatorMenuItem());
      edit_menu.Items.Add(repair_command);

      var view_menu = new ButtonMenuItem { Text = "&View" };
      view_menu.Items.Add(properties_command);
      view_menu.Items.Add(new SeparatorMenuItem());
      view_menu.Items.Add(events_command);
      view_menu.Items.Add(usage_command);
      view_menu.Items.Add(new SeparatorMenuItem());
      view_menu.Items.Add(refresh_command);

      var tools_menu = new ButtonMenuItem { Text = "&Tools" };
      tools_menu.Items.Add(options_command);
      tools_menu.Items.Add(new SeparatorMenuItem());
      tools_menu.Items.Add(start_command);
      tools_menu.Items.Add(stop_command);

      var help_menu = new ButtonMenuItem { Text = "&Help" };
      help_menu.Items.Add(help_command);
      help_menu.Items.Add(home_command);

      var menu = new MenuBar();
      menu.Items.Add(file_menu);
      menu.Items.Add(edit_menu);
      menu.Items.Add(view_menu);
      menu.Items.Add(tools_menu);
      menu.Items.Add(help_menu);
      // Quit and About are given to MenuBar.QuitItem and AboutItem instead of one of the five
      // menus, so Eto places them where the platform expects.
      menu.QuitItem = quit_command;
      menu.AboutItem = about_command;

      Menu = menu;
    }

    /// <summary>
    /// Holds a subset of the commands: no About, Events, Export, Help, Home, Recover, Usage or Quit
    /// buttons.
    /// </summary>
    private void CreateToolBar()
    {
      var add_command = new ButtonToolItem(m_add_command) { ToolTip = "Add License" };
      add_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.AddCommandImage, DualBindingMode.OneWay);

      var delete_command = new ButtonToolItem(m_delete_command) { ToolTip = "Delete License" };
      delete_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.DeleteCommandImage, DualBindingMode.OneWay);

      var properties_command = new ButtonToolItem(m_properties_command) { ToolTip = "License Properties" };
      properties_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.PropertiesCommandImage, DualBindingMode.OneWay);

      var refresh_command = new ButtonToolItem(m_refresh_command) { ToolTip = "Refresh" };
      refresh_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.RefreshCommandImage, DualBindingMode.OneWay);

      var options_command = new ButtonToolItem(m_options_command) { ToolTip = "Options" };
      options_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.OptionsCommandImage, DualBindingMode.OneWay);

      var start_command = new ButtonToolItem(m_start_command) { ToolTip = "Start Service" };
      start_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.StartCommandImage, DualBindingMode.OneWay);

      var stop_command = new ButtonToolItem(m_stop_command) { ToolTip = "Stop Service" };
      stop_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.StopCommandImage, DualBindingMode.OneWay);

      // This button has text instead of a tooltip.
      var update_command = new ButtonToolItem(m_update_command) { Text = "Update Available" };
      update_command.BindDataContext(c => c.Image, (MainFormViewModel m) => m.UpdateCommandImage, DualBindingMode.OneWay);

      var tool_bar = new ToolBar();
      tool_bar.Items.Add(add_command);
      tool_bar.Items.Add(delete_command);
      tool_bar.Items.Add(properties_command);
      tool_bar.Items.Add(refresh_command);
      tool_bar.Items.Add(options_command);
      tool_bar.Items.Add(start_command);
      tool_bar.Items.Add(stop_command);

      // Checked once, when the toolbar is built. A later change to UpdateCommandEnabled does not
      // add or remove the button, though the command's Enabled binding still updates it if it was
      // added.
      if (((MainFormViewModel) DataContext).UpdateCommandEnabled)
        tool_bar.Items.Add(update_command);

      ToolBar = tool_bar;
    }
    
    /// <summary>
    /// Adds the host name in parentheses when one is set. For example, AppName "Zoo" with HostName
    /// "lab-01" gives "Zoo Administrator (lab-01)"; an empty host name gives "Zoo Administrator".
    /// </summary>
    private string MainFormTitle()
    {
      var mainFormTitle = $"{ZooServiceSettings.AppName} Administrator";

      var hostname = ZooServiceSettings.HostName;
      if (!string.IsNullOrEmpty(hostname))
      {
        var hostnameSuffix = $" ({hostname})";
        mainFormTitle += hostnameSuffix;
      }

      return mainFormTitle;
    }

    /// <summary>
    /// Uses reflection to find the enum field named value.ToString() and returns its first
    /// DescriptionAttribute text, or the plain name if the field has none.
    /// </summary>
    private static string GetEnumDescription(Enum value)
    {
      var fi = value.GetType().GetField(value.ToString());
      var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

      return attributes?.Length > 0 ? attributes[0].Description : value.ToString();
    }
    
    /// <summary>
    /// Matches the clicked header against every enum value's description, hidden values included.
    /// Clicking the current sort column flips the direction; clicking another column sorts by it
    /// ascending. For example, two clicks on the same header go ascending, then descending. Every
    /// matching value is applied in turn. If nothing matches, the sort stays the same but the grid
    /// still reloads.
    /// </summary>
    private void OnGridViewColumnHeaderClick(GridColumn col)
    {
      foreach (LicenseTableColumn licenseTableColumn in Enum.GetValues(typeof(LicenseTableColumn)))
      {
        if (GetEnumDescription(licenseTableColumn) != col.HeaderText)
          continue;

        if (LicenseTable.SortByColumn == licenseTableColumn)
          LicenseTable.SortAscending = !LicenseTable.SortAscending;
        else
        {
          LicenseTable.SortByColumn = licenseTableColumn;
          LicenseTable.SortAscending = true;
        }
      }

      // Reads TreeGridItems again after the sort settings change and assigns it before ReloadData,
      // so the grid shows the newly ordered items.
      TreeGridView.DataStore = LicenseTable.TreeGridItems;
      TreeGridView.ReloadData();
    }

    /// <summary>
    /// Opens properties for the double-clicked row, and does nothing if DataContext is not a
    /// MainFormViewModel.
    /// </summary>
    private void OnGridViewCellDoubleClick() => (DataContext as MainFormViewModel)?.OnPropertiesCommand();

    /// <summary>
    /// Creates the admin event source under the configured log if it does not exist, then writes
    /// the entry. Any exception from either step is caught and dropped, so a failed write leaves no
    /// trace and never reaches the caller.
    /// </summary>
    public static void WriteEventLog(string message, EventLogEntryType type, int eventId)
    {
      try
      {
        // The source must exist before WriteEntry can use it, so it is created first.
        if (!EventLog.SourceExists(ZooServiceSettings.AdminEventLogSource))
          EventLog.CreateEventSource(ZooServiceSettings.AdminEventLogSource, ZooServiceSettings.EventLogName);
        
        // Write to the event log
        EventLog.WriteEntry(ZooServiceSettings.AdminEventLogSource, message, type, eventId);
      }
      catch
      { }
    }

    #endregion
  }
}
