using System;
using Microsoft.Win32;
using System.Collections.Generic;
using EnvDTE;

namespace VSHub
{
  public class ExtensionCompatibilitySystem : IDisposable
  {
    bool                    m_bReSharperPresent;
    Guid                    m_guidResharperCmds;
    List<Guid>              m_lstGuidsResharperCmds;
    List<Command>           m_lstResharperCmds;
    Command                 m_resharperRenameCmd;
    bool                    m_bResharperRenaming;

    bool                    m_bVisualAssistPresent;

    public ExtensionCompatibilitySystem()
    {
      m_bReSharperPresent = false;
      m_bVisualAssistPresent = false;
      m_bResharperRenaming = false;
      m_resharperRenameCmd = null;
    }

    public void Initialize()
    {
      try
      {
        // Any exception during the scan or the command capture goes to the shared handler, and
        // flags set before the failure stay set.
        RegistryKey packRoot = Hub.Get().GetAppRegKeyRoot();
        if (packRoot != null)
        {
          RegistryKey pkgSubKey = packRoot.OpenSubKey("Packages");
          if (pkgSubKey != null)
          {
            string[] pkgs = pkgSubKey.GetSubKeyNames();
            int pix, vix;
            for (pix = 0; pix < pkgs.Length; ++pix)
            {
              string pkg = pkgs[pix];
              RegistryKey pkgKey = pkgSubKey.OpenSubKey(pkg);
              string[] pkgVals = pkgKey.GetValueNames();
              for (vix = 0; vix < pkgVals.Length; ++vix)
              {
                string val = pkgVals[vix];
                // Only the value named exactly ProductName is read, and product names are compared
                // exactly, case included.
                if (val.CompareTo("ProductName") == 0)
                {
                  string prodName = (string)(pkgKey.GetValue(val));
                  if (prodName.Equals("ReSharper"))
                    m_bReSharperPresent = true;
                  else if (prodName.Equals("Visual Assist X") || prodName.Equals("Visual Assist"))
                    m_bVisualAssistPresent = true;
                }
              }
              pkgKey.Close();
            }
            pkgSubKey.Close();
          }
        }

        GrabResharperCommands();
      }
      catch (Exception e)
      {
        ExceptionHandling.HandleException(e);
      }
    }


    public void Terminate()
    {

    }

    public bool IsVisualAssistPresent()
    {
      return m_bVisualAssistPresent;
    }

    public bool IsVisualAssistCommandReady()
    {
      return true;
    }

    public bool IsResharperPresent()
    {
      return m_bReSharperPresent;
    }

    public List<Guid> GetResharperCmdsGuidsList()
    {
      return m_lstGuidsResharperCmds;
    }

    public List<Command> GetResharperCmds()
    {
      return m_lstResharperCmds;
    }

    public Command GetResharperRenameCmd()
    {
      return m_resharperRenameCmd;
    }

    public bool IsResharperRenaming()
    {
      return m_bResharperRenaming;
    }

    public void SetResharperRenaming(bool _value)
    {
      m_bResharperRenaming = _value;
    }

    void GrabResharperCommands()
    {
      if (m_bReSharperPresent)
      {
        m_lstGuidsResharperCmds = new List<Guid>();
        m_lstResharperCmds = new List<Command>();

        DTE ieDTE = Hub.Get().GetEditorServices().GetDTE();
        if (ieDTE != null)
        {
          Commands icCmds = ieDTE.Commands;
          int iCmdCnt = icCmds.Count;
          // The DTE Commands collection is indexed from 1, hence the inclusive upper bound.
          for (int ix = 1; ix <= iCmdCnt; ++ix)
          {
            Command ieCmd = icCmds.Item(ix, 0);
            if (ieCmd != null)
            {
              if (ieCmd.Name.IndexOf("ReSharper", StringComparison.OrdinalIgnoreCase) != -1)
              {
                // ReSharper command
                m_lstResharperCmds.Add(ieCmd);
                if (String.Compare(ieCmd.Name, "ReSharper.ReSharper_Rename") == 0)
                  m_resharperRenameCmd = ieCmd;

                // The command's Guid arrives as a string, and several commands can share one group
                // Guid, so the IndexOf check keeps the list free of duplicates.
                Guid guidCmd = new Guid(ieCmd.Guid);
                if (m_lstGuidsResharperCmds.IndexOf(guidCmd) == -1)
                  m_lstGuidsResharperCmds.Add(guidCmd);
              }
            }
          }
        }
      }
    }

    #region IDisposable Members

    protected virtual void Dispose(bool bDisposing)
    {
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion
  }
}
