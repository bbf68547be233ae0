/*
 * Builds a fixed-size dialog with one check box for each entry of ms_astrLabels, a licensee line,
 * a documentation link and OK/Cancel buttons. The position of a label in that array is the
 * preference's index. SetPrefValues writes values by that index, and the GetPref methods read them
 * back by the same index. OK closes the dialog with a true result, and Cancel closes it with a
 * false one.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using NGBridge;

namespace VTUIHelper
{
    /// <summary>
    /// The settings dialog: one check box a preference, in the order ViEmuMenu.ViEmuSettings
    /// passes them, the licensee's name and a link to the documentation.
    /// </summary>
    public class Settings : Window
    {
        /// <summary>
        /// Index ix here is preference ix everywhere in the class. For example, "Beep on errors" is
        /// index 3: it is the fourth argument of SetPrefValues and is read by GetPrefBeep through
        /// Checked(3). Adding or reordering a label needs the same change in SetPrefValues and in
        /// the getters.
        /// </summary>
        static readonly string[] ms_astrLabels =
        {
            "Enable vi emulation",
            "Ignore Caps Lock",
            "Use the Windows clipboard as the default register",
            "Beep on errors",
            "Insert mode sets a Visual Studio mark",
            "Prevent changes to read-only files",
            "Show visual mode with the Visual Studio selection",
            "Windows-style word wrap",
            "Use text markers for selections and highlights",
            "Ignore case in searches",
            "Smart case (a capital in the pattern matches case)",
            "Highlight search matches",
            "Incremental search"
        };

        /// <summary>
        /// Sized from the label array so there is exactly one box per label. The constructor fills
        /// every slot.
        /// </summary>
        readonly CheckBox[] m_aqChecks = new CheckBox[ms_astrLabels.Length];
        readonly TextBlock m_qLicensee = new TextBlock();
        readonly Hyperlink m_qDocsLink = new Hyperlink(new Run("Documentation"));
        /// <summary>
        /// Read only when the link is clicked, so SetDocsFile may be called at any time before that
        /// click.
        /// </summary>
        string m_strDocsFile = "";

        public Settings(ProductData _qProductData)
        {
            Title = _qProductData.FullName() + " Settings";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            StackPanel qPanel = new StackPanel();
            qPanel.Margin = new Thickness(12);
            // The boxes are added in label order, so their order on screen matches the preference
            // indices.
            for (int ix = 0; ix < ms_astrLabels.Length; ++ix)
            {
                m_aqChecks[ix] = new CheckBox();
                m_aqChecks[ix].Content = ms_astrLabels[ix];
                m_aqChecks[ix].Margin = new Thickness(0, 2, 0, 2);
                qPanel.Children.Add(m_aqChecks[ix]);
            }

            m_qLicensee.Margin = new Thickness(0, 8, 0, 0);
            qPanel.Children.Add(m_qLicensee);

            // The lambda reads the field when the link is clicked, not when the dialog is built.
            m_qDocsLink.Click += (s, e) => Process.Start(m_strDocsFile);
            qPanel.Children.Add(new TextBlock(m_qDocsLink));

            StackPanel qButtons = new StackPanel();
            qButtons.Orientation = Orientation.Horizontal;
            qButtons.HorizontalAlignment = HorizontalAlignment.Right;
            qButtons.Margin = new Thickness(0, 12, 0, 0);
            Button qOK = new Button();
            qOK.Content = "OK";
            qOK.IsDefault = true;
            qOK.MinWidth = 75;
            // Setting DialogResult closes a dialog shown with ShowDialog. Cancel needs no handler
            // because IsCancel closes the dialog with a false result.
            qOK.Click += (s, e) => DialogResult = true;
            Button qCancel = new Button();
            qCancel.Content = "Cancel";
            qCancel.IsCancel = true;
            qCancel.MinWidth = 75;
            qCancel.Margin = new Thickness(8, 0, 0, 0);
            qButtons.Children.Add(qOK);
            qButtons.Children.Add(qCancel);
            qPanel.Children.Add(qButtons);

            Content = qPanel;
        }

        public void SetDocsFile(string _strDocsFile)
        {
            m_strDocsFile = _strDocsFile;
        }

        public void SetLicenseeName(string _strName)
        {
            // Null or empty gives "Not registered". Any other name N gives "Licensed to N".
            m_qLicensee.Text = String.IsNullOrEmpty(_strName) ? "Not registered" : "Licensed to " + _strName;
        }

        public void SetPrefValues(bool _bEnable, bool _bIgnoreCapsLock, bool _bDefaultWinClipboard, bool _bBeep,
            bool _bInsVSMark, bool _bPreventReadOnly, bool _bUseVSSel, bool _bWinWordWrap, bool _bTextMarkers,
            bool _bIgnoreCase, bool _bSmartCase, bool _bHLSearch, bool _bIncSearch)
        {
            // The 13 values are in label order, and the loop indexes m_aqChecks by position, so
            // this list and ms_astrLabels must stay the same length and order.
            bool[] abValues = { _bEnable, _bIgnoreCapsLock, _bDefaultWinClipboard, _bBeep, _bInsVSMark, _bPreventReadOnly,
                _bUseVSSel, _bWinWordWrap, _bTextMarkers, _bIgnoreCase, _bSmartCase, _bHLSearch, _bIncSearch };
            for (int ix = 0; ix < abValues.Length; ++ix)
            {
                m_aqChecks[ix].IsChecked = abValues[ix];
            }
        }

        bool Checked(int _ix)
        {
            // IsChecked is a nullable bool. Comparing it with true turns both false and the
            // indeterminate null into false.
            return m_aqChecks[_ix].IsChecked == true;
        }

        /// <summary>
        /// Each getter reads the check box at its label's index, counting from 0.
        /// </summary>
        public bool GetPrefEnable() { return Checked(0); }
        public bool GetPrefIgnoreCapsLock() { return Checked(1); }
        public bool GetPrefDefaultWinClipboard() { return Checked(2); }
        public bool GetPrefBeep() { return Checked(3); }
        public bool GetPrefInsVSMark() { return Checked(4); }
        public bool GetPrefPreventReadOnly() { return Checked(5); }
        public bool GetPrefUseVSSel() { return Checked(6); }
        public bool GetPrefWinWordWrap() { return Checked(7); }
        public bool GetPrefTextMarkers() { return Checked(8); }
        public bool GetPrefIgnoreCase() { return Checked(9); }
        public bool GetPrefSmartCase() { return Checked(10); }
        public bool GetPrefHLSearch() { return Checked(11); }
        public bool GetPrefIncSearch() { return Checked(12); }
    }
}
