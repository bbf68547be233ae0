using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.OptionsExtensionMethods;

namespace VSHub
{
   ///<summary>
   /// Class to wrap ngviemu_vsedprefs
   ///</summary>
   internal class VSEdPrefs
   {
      /// <summary>
      /// Null until Initialize succeeds; the overwrite getter and setter dereference it without a
      /// check.
      /// </summary>
      IEditorOptions m_qEdOptions;

      /* Editor options */
      int m_iIndentSize;
      int m_iTabSize;
      bool m_bTabsToSpaces;
      String m_eolText;
      String m_qIndentString;

      /// <summary>
      /// Constructor
      /// </summary>
      public VSEdPrefs()
      {
         m_qEdOptions = null;
         // Starts at 1 so the first RetrieveOptions with any other value sees a change and builds
         // the indent string.
         m_iIndentSize = 1;
         m_iTabSize = 1;
         m_bTabsToSpaces = false;
         m_eolText = "";
         // Null until the first options read detects a change; when the editor reports an indent
         // size and tab size of 1 with tabs kept, it stays null.
         m_qIndentString = null;
      }

      /// <summary>
      /// Initialize the ViEmu VS Preferences module
      /// </summary>
      public bool Initialize(
                         IEditorOptions _qEdOpts)
      {
         if (_qEdOpts == null)
            return false;

         m_qEdOptions = _qEdOpts;

         // Register to track changes to the options
         m_qEdOptions.OptionChanged +=
            new EventHandler<EditorOptionChangedEventArgs>(OnEditorOptionChanged);

         RetrieveOptions();

         return true;
      }

      /// <summary>
      /// Retrieve the indent size
      /// </summary>
      /// Returns the number of spaces to use for indenting text.

      public int GetIndentSize()
      {
         return (m_iIndentSize);
      }

      /// <summary>
      /// Retrieve the tab size
      /// </summary>
      /// Returns the number of spaces to use for tab stops.

      public int GetTabSize()
      {
         return (m_iTabSize);
      }

      /// <summary>
      /// Tabs to spaces enabled?
      /// </summary>

      public bool ConvertTabsToSpaces()
      {
         return (m_bTabsToSpaces);
      }

      /// <summary>
      /// Retrieve the new-line character(s) for this document
      /// </summary>
      public String GetNewLineCharacter()
      {
         return (m_eolText);
      }

      /// <summary>
      /// Overwrite mode enabled?
      /// </summary>

      public bool GetOverwriteEnabled()
      {
         // Read directly from the options each time, unlike the cached values above.
         return (m_qEdOptions.IsOverwriteModeEnabled());
      }

      /// <summary>
      /// Enable/disable overwrite mode
      /// </summary>
      /// A true value turns on overwrite mode, and a false value turns off
      /// overwrite mode.

      public void SetOverwriteEnabled(
                              [MarshalAs(UnmanagedType.U1)]
                              bool _value)
      {
         // Writing the option raises OptionChanged, which reads all cached values again.
         m_qEdOptions.SetOptionValue<bool>(DefaultTextViewOptions.OverwriteModeId, _value);
      }

      /// <summary>
      /// Retrieve the indent string
      /// </summary>
      /// Returns the text string that corresponds to a complete indentation.

      public String GetIndentString()
      {
         return (m_qIndentString);
      }

      #region Private Methods

      void OnEditorOptionChanged(object sender, EditorOptionChangedEventArgs args)
      {
         RetrieveOptions();
      }

      /// <summary>
      /// Update the option values
      /// </summary>

      void RetrieveOptions()
      {
         if (m_qEdOptions != null)
         {
            int indentSize = m_qEdOptions.GetIndentSize();
            int tabSize = m_qEdOptions.GetTabSize();
            bool bTabsToSpaces = m_qEdOptions.IsConvertTabsToSpacesEnabled();
            String eolText = m_qEdOptions.GetNewLineCharacter();

            bool updateIndentString;

            // The indent string depends only on these three; a line ending change alone does not
            // rebuild it.
            if (indentSize != m_iIndentSize
                || tabSize != m_iTabSize
                || bTabsToSpaces != m_bTabsToSpaces)
            {
               updateIndentString = true;
            }
            else
            {
               updateIndentString = false;
            }

            // The fields are stored before the rebuild, because BuildIndentString reads the fields
            // and not the locals.
            m_iIndentSize = indentSize;
            m_iTabSize = tabSize;
            m_bTabsToSpaces = bTabsToSpaces;
            m_eolText = eolText;

            if (updateIndentString)
            {
               BuildIndentString();
            }
         }
      }

      /// <summary>
      /// Build the indent string based on the preference for spaces or tabs
      /// </summary>

      void BuildIndentString()
      {
         if (m_bTabsToSpaces)
         {
            m_qIndentString = new string(' ', m_iIndentSize);
         }
         else
         {
            // Whole tabs first, then the remainder as spaces. Example: indent 6 with tab 4 gives
            // one tab and two spaces. A tab size of zero throws here.
            uint tabCount = (uint)(m_iIndentSize / m_iTabSize);
            // Unsigned arithmetic; a negative indent size wraps before the cast back to int.
            uint spaceCount = (uint)m_iIndentSize - ((uint)m_iTabSize * tabCount);

            m_qIndentString = new string('\t', (int)tabCount);
            m_qIndentString += new string(' ', (int)spaceCount);
         }
      }
      #endregion Private Methods
   }
}
