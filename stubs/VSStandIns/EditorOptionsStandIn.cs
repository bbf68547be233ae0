// STAND-IN: Visual Studio's editor options (the editor's own implementation) are not served as a
// package. This replacement, for the tests only, keeps the option values by name, starting from
// the editor's defaults, and raises OptionChanged when one is set.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Editor;

namespace VSStandIns
{
    /// <summary>
    /// Editor options: indent 4, tab 4, tabs to spaces, CR LF line breaks, no overwrite mode.
    /// </summary>
    public class EditorOptionsStandIn : IEditorOptions
    {
        readonly Dictionary<string, object> m_dictValues = new Dictionary<string, object>();

        public EditorOptionsStandIn()
        {
            m_dictValues[DefaultOptions.IndentSizeOptionId.Name] = 4;
            m_dictValues[DefaultOptions.TabSizeOptionId.Name] = 4;
            m_dictValues[DefaultOptions.ConvertTabsToSpacesOptionId.Name] = true;
            m_dictValues[DefaultOptions.NewLineCharacterOptionId.Name] = "\r\n";
            m_dictValues[DefaultTextViewOptions.OverwriteModeId.Name] = false;
        }

        public event EventHandler<EditorOptionChangedEventArgs> OptionChanged;

        public T GetOptionValue<T>(EditorOptionKey<T> key) { return (T)m_dictValues[key.Name]; }
        public void SetOptionValue<T>(EditorOptionKey<T> key, T value) { SetOptionValue(key.Name, value); }

        public void SetOptionValue(string optionId, object value)
        {
            m_dictValues[optionId] = value;
            EventHandler<EditorOptionChangedEventArgs> qHandler = OptionChanged;
            if (qHandler != null)
            {
                qHandler(this, new EditorOptionChangedEventArgs(optionId));
            }
        }

        object IEditorOptions.GetOptionValue(string optionId) { throw new NotSupportedException(); }
        T IEditorOptions.GetOptionValue<T>(string optionId) { throw new NotSupportedException(); }
        bool IEditorOptions.IsOptionDefined(string optionId, bool localScopeOnly) { throw new NotSupportedException(); }
        bool IEditorOptions.IsOptionDefined<T>(EditorOptionKey<T> key, bool localScopeOnly) { throw new NotSupportedException(); }
        bool IEditorOptions.ClearOptionValue(string optionId) { throw new NotSupportedException(); }
        bool IEditorOptions.ClearOptionValue<T>(EditorOptionKey<T> key) { throw new NotSupportedException(); }
        IEnumerable<EditorOptionDefinition> IEditorOptions.SupportedOptions { get { throw new NotSupportedException(); } }
        IEditorOptions IEditorOptions.GlobalOptions { get { throw new NotSupportedException(); } }
        IEditorOptions IEditorOptions.Parent { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    }
}
