// STAND-IN: Visual Studio's automation model (DTE) is part of the host, which is not rebuilt.
// This replacement, for the tests only, keeps named commands with their key bindings; like the
// host, it refuses a binding whose scope it does not know. The members the code under test does
// not call throw.
using System;
using System.Collections;
using System.Collections.Generic;
using EnvDTE;

namespace VSStandIns
{
    /// <summary>
    /// The automation root; only its command collection is used.
    /// </summary>
    public class DTEStandIn : DTE
    {
        readonly CommandsStandIn m_qCommands;

        public DTEStandIn(CommandsStandIn _qCommands)
        {
            m_qCommands = _qCommands;
        }

        public Commands Commands { get { return m_qCommands; } }

        void DTE.Quit() { throw new NotSupportedException(); }
        object DTE.GetObject(string Name) { throw new NotSupportedException(); }
        Window DTE.OpenFile(string ViewKind, string FileName) { throw new NotSupportedException(); }
        void DTE.ExecuteCommand(string CommandName, string CommandArgs) { throw new NotSupportedException(); }
        wizardResult DTE.LaunchWizard(string VSZFile, ref object[] ContextParams) { throw new NotSupportedException(); }
        string DTE.SatelliteDllPath(string Path, string Name) { throw new NotSupportedException(); }
        string DTE.Name { get { throw new NotSupportedException(); } }
        string DTE.FileName { get { throw new NotSupportedException(); } }
        string DTE.Version { get { throw new NotSupportedException(); } }
        object DTE.CommandBars { get { throw new NotSupportedException(); } }
        EnvDTE.Windows DTE.Windows { get { throw new NotSupportedException(); } }
        Events DTE.Events { get { throw new NotSupportedException(); } }
        AddIns DTE.AddIns { get { throw new NotSupportedException(); } }
        Window DTE.MainWindow { get { throw new NotSupportedException(); } }
        Window DTE.ActiveWindow { get { throw new NotSupportedException(); } }
        vsDisplay DTE.DisplayMode { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        Solution DTE.Solution { get { throw new NotSupportedException(); } }
        Properties DTE.get_Properties(string Category, string Page) { throw new NotSupportedException(); }
        SelectedItems DTE.SelectedItems { get { throw new NotSupportedException(); } }
        string DTE.CommandLineArguments { get { throw new NotSupportedException(); } }
        bool DTE.get_IsOpenFile(string ViewKind, string FileName) { throw new NotSupportedException(); }
        DTE DTE.DTE { get { throw new NotSupportedException(); } }
        int DTE.LocaleID { get { throw new NotSupportedException(); } }
        WindowConfigurations DTE.WindowConfigurations { get { throw new NotSupportedException(); } }
        Documents DTE.Documents { get { throw new NotSupportedException(); } }
        Document DTE.ActiveDocument { get { throw new NotSupportedException(); } }
        Globals DTE.Globals { get { throw new NotSupportedException(); } }
        StatusBar DTE.StatusBar { get { throw new NotSupportedException(); } }
        string DTE.FullName { get { throw new NotSupportedException(); } }
        bool DTE.UserControl { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        ObjectExtenders DTE.ObjectExtenders { get { throw new NotSupportedException(); } }
        Find DTE.Find { get { throw new NotSupportedException(); } }
        vsIDEMode DTE.Mode { get { throw new NotSupportedException(); } }
        ItemOperations DTE.ItemOperations { get { throw new NotSupportedException(); } }
        UndoContext DTE.UndoContext { get { throw new NotSupportedException(); } }
        Macros DTE.Macros { get { throw new NotSupportedException(); } }
        object DTE.ActiveSolutionProjects { get { throw new NotSupportedException(); } }
        DTE DTE.MacrosIDE { get { throw new NotSupportedException(); } }
        string DTE.RegistryRoot { get { throw new NotSupportedException(); } }
        DTE DTE.Application { get { throw new NotSupportedException(); } }
        ContextAttributes DTE.ContextAttributes { get { throw new NotSupportedException(); } }
        SourceControl DTE.SourceControl { get { throw new NotSupportedException(); } }
        bool DTE.SuppressUI { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        Debugger DTE.Debugger { get { throw new NotSupportedException(); } }
        string DTE.Edition { get { throw new NotSupportedException(); } }
    }

    /// <summary>
    /// Commands by 1-based index or by name; an unknown name throws, as in the host.
    /// </summary>
    public class CommandsStandIn : Commands
    {
        readonly List<CommandStandIn> m_lstCommands = new List<CommandStandIn>();
        readonly List<string> m_lstScopes;

        /// <summary>
        /// The binding scopes this host knows, such as "Global" and "Text Editor".
        /// </summary>
        public CommandsStandIn(params string[] _astrScopes)
        {
            m_lstScopes = new List<string>(_astrScopes);
        }

        public CommandStandIn AddCommand(string _strName, params string[] _astrBindings)
        {
            CommandStandIn qCommand = new CommandStandIn(this, _strName);
            qCommand.Bindings = _astrBindings;
            m_lstCommands.Add(qCommand);
            return qCommand;
        }

        public bool KnowsScope(string _strScope)
        {
            return m_lstScopes.Contains(_strScope);
        }

        public int Count { get { return m_lstCommands.Count; } }

        /// <summary>
        /// The ID argument is ignored, and a string is matched only against command names. Visual
        /// Studio also accepts a command-set GUID string with the ID.
        /// </summary>
        public Command Item(object index, int ID)
        {
            if (index is int)
            {
                return m_lstCommands[(int)index - 1];
            }
            foreach (CommandStandIn qCommand in m_lstCommands)
            {
                if (qCommand.Name == (string)index)
                {
                    return qCommand;
                }
            }
            throw new ArgumentException("No command named " + index);
        }

        public IEnumerator GetEnumerator() { return m_lstCommands.GetEnumerator(); }

        void Commands.Add(string Guid, int ID, ref object Control) { throw new NotSupportedException(); }
        void Commands.Raise(string Guid, int ID, ref object CustomIn, ref object CustomOut) { throw new NotSupportedException(); }
        void Commands.CommandInfo(object CommandBarControl, out string Guid, out int ID) { throw new NotSupportedException(); }
        Command Commands.AddNamedCommand(AddIn AddInInstance, string Name, string ButtonText, string Tooltip, bool MSOButton, int Bitmap, ref object[] ContextUIGUIDs, int vsCommandDisabledFlagsValue) { throw new NotSupportedException(); }
        object Commands.AddCommandBar(string Name, vsCommandBarType Type, object CommandBarParent, int Position) { throw new NotSupportedException(); }
        void Commands.RemoveCommandBar(object CommandBar) { throw new NotSupportedException(); }
        DTE Commands.DTE { get { throw new NotSupportedException(); } }
        DTE Commands.Parent { get { throw new NotSupportedException(); } }
    }

    /// <summary>
    /// A named command whose bindings are "scope::keys" strings.
    /// </summary>
    public class CommandStandIn : Command
    {
        readonly CommandsStandIn m_qCollection;
        readonly string m_strName;
        object[] m_aBindings = new object[0];

        public CommandStandIn(CommandsStandIn _qCollection, string _strName)
        {
            m_qCollection = _qCollection;
            m_strName = _strName;
        }

        public string Name { get { return m_strName; } }
        /// <summary>
        /// Every command reports the same fixed Guid and an ID of 0, and is always available. In
        /// Visual Studio each command has its own Guid and ID, and its availability follows the
        /// current context.
        /// </summary>
        public string Guid { get { return "{00000000-0000-0000-0000-000000000000}"; } }
        public int ID { get { return 0; } }
        public bool IsAvailable { get { return true; } }

        /// <summary>
        /// Setting refuses the whole list when one binding names a scope the host does not know.
        /// </summary>
        public object Bindings
        {
            get { return (object[])m_aBindings.Clone(); }
            set
            {
                object[] aBindings = (object[])value;
                foreach (object qBinding in aBindings)
                {
                    string strBinding = (string)qBinding;
                    int iScopeEnd = strBinding.IndexOf("::");
                    if (iScopeEnd < 0 || !m_qCollection.KnowsScope(strBinding.Substring(0, iScopeEnd)))
                    {
                        throw new ArgumentException("Unknown binding scope: " + strBinding);
                    }
                }
                m_aBindings = (object[])aBindings.Clone();
            }
        }

        object Command.AddControl(object Owner, int Position) { throw new NotSupportedException(); }
        void Command.Delete() { throw new NotSupportedException(); }
        Commands Command.Collection { get { throw new NotSupportedException(); } }
        DTE Command.DTE { get { throw new NotSupportedException(); } }
        string Command.LocalizedName { get { throw new NotSupportedException(); } }
    }
}
