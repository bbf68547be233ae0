/*
 * Models Visual Studio key bindings as text and moves them into and out of the DTE command table.
 * KeyBindings holds one command's binding strings. CommandKeyBindings pairs them with a command
 * name in the form name=b1||b2, and KeySet holds one such entry per CRLF-separated line.
 * KeyBindingsUtils scans the DTE for commands whose editor Ctrl+key bindings clash with a given
 * set of characters, clears or reapplies the bindings held in a KeySet, and builds a cached set of
 * Ctrl-key bindings for ViEmu's own commands.
 */
using System;
using System.Collections.Generic;
using EnvDTE;

namespace VSHub
{
  // ---------------------------------------------------------------------------
  internal class KeyBindings
  {
    List<string> m_lBindings = new List<string>();

    public KeyBindings(string bindings)
    {
      Set(bindings);
    }

    public KeyBindings()
    {

    }

    public void Set(string bindings)
    {
      // Empty pieces are dropped, so "A::Ctrl+B||||G::Ctrl+Q" yields two entries. New bindings are
      // appended to any already held rather than replacing them.
      string[] bindSep = bindings.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
      for (int ix = 0; ix < bindSep.Length; ++ix)
        m_lBindings.Add(bindSep[ix]);
    }

    public void Add(string rsKey)
    {
      m_lBindings.Add(rsKey);
    }

    public uint GetCount()
    {
      return (uint)m_lBindings.Count;
    }

    /// <summary>
    /// An out-of-range index returns null instead of throwing, and callers loop only up to
    /// GetCount.
    /// </summary>
    public string GetItem(uint ix)
    {
      string rt;
      if (ix < m_lBindings.Count)
      {
        rt = m_lBindings[(int)ix];
      }
      else
      {
        rt = null;
      }
      return rt;
    }
  }

  // ---------------------------------------------------------------------------
  internal class CommandKeyBindings
  {
    string m_sCommandName;
    KeyBindings m_KeyBindings;

    public CommandKeyBindings(string rsCommandKeys)
    {
      m_KeyBindings = new KeyBindings();
      Set(rsCommandKeys);
    }

    public CommandKeyBindings()
    {
      m_KeyBindings = new KeyBindings();
    }

    /// <summary>
    /// Splits at the first '=', so "Edit.Foo=Text Editor::Ctrl+F" gives the name Edit.Foo and one
    /// binding. Input without '=' changes nothing.
    /// </summary>
    public void Set(string rsCommandKeys)
    {
      int eqIx = rsCommandKeys.IndexOf('=');
      if (eqIx != -1)
      {
        string newName = rsCommandKeys.Substring(0, eqIx);
        m_sCommandName = String.Copy(newName);
        m_KeyBindings.Set(rsCommandKeys.Substring(eqIx + 1));
      }
    }

    public void SetName(string rsName)
    {
      m_sCommandName = String.Copy(rsName);
    }

    public void AddBinding(string rsKey)
    {
      m_KeyBindings.Add(rsKey);
    }

    /// <summary>
    /// Rebuilds the text form that Set parses. For example, name Edit.Foo with bindings b1 and b2
    /// gives "Edit.Foo=b1||b2", and a command with no bindings gives just "Edit.Foo=".
    /// </summary>
    public void GetAsString(ref string pwstr)
    {
      pwstr = m_sCommandName + "=";
      bool bSep = false;
      for (uint ix = 0; ix < m_KeyBindings.GetCount(); ++ix)
      {
        if (bSep)
          pwstr += "||";
        pwstr += m_KeyBindings.GetItem(ix);
        bSep = true;
      }
    }

    public string GetCommandName()
    {
      return m_sCommandName;
    }

    public KeyBindings GetBindings()
    {
      return m_KeyBindings;
    }
  }

  // ---------------------------------------------------------------------------
  internal class KeySet
  {
    List<CommandKeyBindings> m_lKeyBindings = new List<CommandKeyBindings>();


    public KeySet(string strSet)
    {
      Set(strSet);
    }

    public KeySet()
    {

    }

    /// <summary>
    /// Each non-empty CRLF-separated line becomes one CommandKeyBindings, and lines separated by a
    /// bare LF are not split apart.
    /// </summary>
    public void Set(string rsSet)
    {
      string[] cmdSep = rsSet.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
      for (int ix = 0; ix < cmdSep.Length; ++ix)
      {
        string cmdStr = cmdSep[ix];
        m_lKeyBindings.Add(new CommandKeyBindings(cmdStr));
      }
    }

    public void Reset()
    {
      m_lKeyBindings.Clear();
    }

    public void Add(CommandKeyBindings ckb)
    {
      m_lKeyBindings.Add(ckb);
    }

    /// <summary>
    /// Joins the entries with CRLF, giving text in the same layout that Set reads.
    /// </summary>
    public void GetAsString(ref string pwstr)
    {
      bool bAdded = false;
      string tmpStr = null;
      pwstr = "";

      foreach (CommandKeyBindings iecb in m_lKeyBindings)
      {
        if (bAdded)
          pwstr += "\r\n";
        tmpStr = "";
        iecb.GetAsString(ref tmpStr);
        pwstr += tmpStr;
        bAdded = true;
      }
    }

    public uint GetCount()
    {
      return (uint)m_lKeyBindings.Count;
    }

    public CommandKeyBindings GetItem(uint ix)
    {
      CommandKeyBindings rt;
      if (ix < m_lKeyBindings.Count)
      {
        rt = m_lKeyBindings[(int)ix];
      }
      else
      {
        rt = null;
      }
      return rt;
    }
  }

  // ---------------------------------------------------------------------------
  internal class KeyBindingsUtils
  {
    struct CmdBinding
    {
      public String Cmd;
      public String KeyBinding;
    }

    /// <summary>
    /// Cache for AddViemuBindings, built on the first call and reused afterwards together with the
    /// command prefix and scopes it was built with.
    /// </summary>
    static List<CommandKeyBindings> ms_viemuCmdKeybs = null;

    /// <summary>
    /// Empties qKeySet, then adds every non-ViEmu command that has a Ctrl+char binding in an editor
    /// scope for any char in qstrTestFor. All of that command's bindings are copied so they can be
    /// restored later. Returns false only when the DTE has no command collection.
    /// </summary>
    public static bool ScanCurrentClashingKeyBindings(DTE qDTE, KeySet qKeySet, string viEmuCmdsPrefix, string qstrTestFor)
    {
      qKeySet.Reset();

      uint iCmdCount;
      bool bClashFound;
      string curBinding;

      EnvDTE.Commands ieCmds = qDTE.Commands;
      if (ieCmds == null) return false;

      iCmdCount = (uint)ieCmds.Count;
      for (int ix = 1; ix <= iCmdCount; ++ix)
      {
        Command ieCmd = ieCmds.Item(ix, 0);
        if (ieCmd != null)
        {
          bClashFound = false;
          object[] bindings = (object[])ieCmd.Bindings;
          for (int bind = 0; bind < bindings.Length; bind++)
          {
            object obIXK = bindings[bind];
            if (bClashFound)
              break;

            curBinding = (string)obIXK;
            // Matches the binding's scope prefix against the Text Editor scope name in several UI
            // languages. Each length check matches the length of its literal, which keeps
            // Substring in range.
            if ((curBinding.Length >= 11 && String.Compare(curBinding.Substring(0, 11), "Text Editor") == 0) ||
                (curBinding.Length >= 11 && String.Compare(curBinding.Substring(0, 11), "Text-Editor") == 0) ||
                (curBinding.Length >= 9 && String.Compare(curBinding.Substring(0, 9), "テキスト エディタ") == 0) ||
                (curBinding.Length >= 7 && String.Compare(curBinding.Substring(0, 7), "텍스트 편집기") == 0) ||
                (curBinding.Length >= 5 && String.Compare(curBinding.Substring(0, 5), "文本编辑器") == 0))
            {
              // Commands whose name contains viemu in any case belong to the emulator itself and
              // never count as clashes.
              if (ieCmd.Name.IndexOf("viemu", StringComparison.OrdinalIgnoreCase) == -1)
              {
                char[] ctScan = qstrTestFor.ToCharArray();
                for (int cix = 0; cix < ctScan.Length; ++cix)
                {
                  char testChar = ctScan[cix];
                  if (bClashFound)
                    break;

                  // try English modifier name
                  string sTestCmd1 = ":Ctrl+" + testChar;
                  // Only the first chord is matched, because it follows the "::" separator. For
                  // "Text Editor::Ctrl+K, Ctrl+C" and 'K', ":Ctrl+K" is found at 12, and index
                  // 12+7=19 holds ',', so a clash is recorded. For 'C', the second chord is
                  // preceded by a space and is not found.
                  int ctrlIx = curBinding.IndexOf(sTestCmd1);
                  if (ctrlIx != -1)
                  {
                    int ixAfter1 = sTestCmd1.Length + ctrlIx;
                    // Requiring the end of the string or a comma after the character rejects
                    // longer key names, such as ":Ctrl+B" inside ":Ctrl+Bkspce".
                    if (ixAfter1 >= curBinding.Length || curBinding[ixAfter1] == ',')
                    {
                      bClashFound = true;
                      break;
                    }
                  }

                  // try German modifier name
                  string sTestCmd2 = ":Strg+" + testChar;
                  int strgIx = curBinding.IndexOf(sTestCmd2);
                  if (strgIx != -1)
                  {
                    int ixAfter2 = sTestCmd2.Length + strgIx;
                    if (ixAfter2 >= curBinding.Length || curBinding[ixAfter2] == ',')
                    {
                      // There is no break here; the check at the top of the next character
                      // iteration leaves the loop instead.
                      bClashFound = true;
                    }
                  }
                }
              }
            }
          }

          if (bClashFound)
          {
            CommandKeyBindings icKeyBindings = new CommandKeyBindings();
            icKeyBindings.SetName(ieCmd.Name);

            // The whole binding list is saved, not just the clashing entry, because RemoveKeySet
            // clears every binding of the command.
            object[] tmpBindings = (object[])ieCmd.Bindings;
            for (int ib = 0; ib < tmpBindings.Length; ib++)
            {
              object cmdBind = tmpBindings[ib];
              icKeyBindings.AddBinding((string)cmdBind);
            }

            qKeySet.Add(icKeyBindings);
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Names starting with a digit are looked up as command indexes and others by name, and a digit
    /// name that fails to parse is skipped. Each command found loses all of its bindings.
    /// </summary>
    public static void RemoveKeySet(DTE qDTE, KeySet qKeySet)
    {
      EnvDTE.Commands ieCmds = qDTE.Commands; CommandKeyBindings icCKB; Command ieCmd;
      for (uint ix = 0; ix < qKeySet.GetCount(); ++ix)
      {
        icCKB = qKeySet.GetItem(ix);
        ieCmd = null;
        if (Char.IsDigit(icCKB.GetCommandName()[0]))
        {
          int commandInt;
          if (Int32.TryParse(icCKB.GetCommandName(), out commandInt))
            ieCmd = ieCmds.Item(commandInt, 0);
        }
        else
        {
          ieCmd = ieCmds.Item(icCKB.GetCommandName(), 0);
        }

        if (ieCmd != null)
        {
          ieCmd.Bindings = new object[] { };
        }
      }
    }

    /// <summary>
    /// Reapplies each entry's bindings in place of the command's current ones, skipping commands
    /// whose lookup throws. Returns false as soon as one assignment fails even after the scope
    /// fallback, which leaves the later entries unapplied.
    /// </summary>
    public static bool AddKeySet(DTE qDTE, KeySet qKeySet)
    {
      EnvDTE.Commands ieCmds = qDTE.Commands;

      for (uint j = 0; j < qKeySet.GetCount(); ++j)
      {
        CommandKeyBindings icCKB = qKeySet.GetItem(j);
        Command ieCmd = null;
        if (Char.IsDigit(icCKB.GetCommandName()[0]))
        {
          int commandInt;
          if (Int32.TryParse(icCKB.GetCommandName(), out commandInt))
          {
            try
            {
              ieCmd = ieCmds.Item(commandInt, 0);
            }
            catch (Exception)
            {
              ieCmd = null;
            }
          }
        }
        else
        {
          try
          {
            ieCmd = ieCmds.Item(icCKB.GetCommandName(), 0);
          }
          catch (Exception)
          {
            ieCmd = null;
          }
        }

        if (ieCmd != null)
        {
          object[] ieBindings = new object[icCKB.GetBindings().GetCount()];
          for (uint i = 0; i < icCKB.GetBindings().GetCount(); ++i)
            ieBindings[i] = icCKB.GetBindings().GetItem(i);

          try
          {
            ieCmd.Bindings = ieBindings;
            continue;
          }
          catch (Exception)
          {
            try
            {
              // replace generic "Text Editor" scope with the scope used by Edit.DeleteBackwards
              Command ieTestCmd = ieCmds.Item("Edit.DeleteBackwards", -1);
              string newBinding = (string)((object[])ieTestCmd.Bindings)[0];
              string strSplit = newBinding.Substring(0, newBinding.IndexOf("::"));

              for (uint i = 0; i < icCKB.GetBindings().GetCount(); ++i)
              {
                string toAdd;
                toAdd = icCKB.GetBindings().GetItem(i).Replace("Text Editor", strSplit);
                ieBindings[i] = toAdd;
              }

              ieCmd.Bindings = ieBindings;
            }
            catch (Exception)
            {
              return false;
            }
          }
        }

      }
      return true;
    }

    public static void AddViemuBindings(KeySet qKeySet, string viEmuCmdsPrefix)
    {
      if (ms_viemuCmdKeybs == null)
      {
        List<string> _scopes = new List<string>();
        _scopes.Add("Text Editor");

        // Checked only while the cache is built, so the scope list reflects the product seen on
        // the first call.
        if (Hub.Get().GetProductData().ProductId() == NGBridge.EProduct.PROD_VS_SQLDECK)
          _scopes.Add("SQL Query Editor");

        ms_viemuCmdKeybs = new List<CommandKeyBindings>();
        int add;
        // Each of these 16 letters, plus the two brackets, becomes one entry, 18 in all. Every
        // call adds these same shared instances to qKeySet.
        string tmp = "BCDEFINOPQRTUVWY";
        for (add = 0; add < tmp.Length; ++add)
        {
          char c = tmp[add];
          ConstructAndAddViEmuBinding(ms_viemuCmdKeybs, viEmuCmdsPrefix, c.ToString(), c, _scopes);
        }

        // These ones require special care
        ConstructAndAddViEmuBinding(ms_viemuCmdKeybs, viEmuCmdsPrefix, "LeftSquareBracket", '[', _scopes);
        ConstructAndAddViEmuBinding(ms_viemuCmdKeybs, viEmuCmdsPrefix, "RightSquareBracket", ']', _scopes);

      }

      for (int add = 0; add < ms_viemuCmdKeybs.Count; ++add)
        qKeySet.Add(ms_viemuCmdKeybs[add]);
    }

    private static void ConstructAndAddViEmuBinding(List<CommandKeyBindings> _cmdBindings, string _cmdPrefix,
                                                    string _cmdKeyName, char _key, List<string> _scopes)
    {
      CommandKeyBindings icKeyBinding = new CommandKeyBindings();
      // With prefix P and key B this makes the command P.KeypressCtrlB with the binding "Text
      // Editor::Ctrl+B", plus one more binding for each extra scope.
      icKeyBinding.SetName(_cmdPrefix + ".KeypressCtrl" + _cmdKeyName);
      foreach (string _scope in _scopes)
        icKeyBinding.AddBinding(_scope + "::Ctrl+" + _key);
      _cmdBindings.Add(icKeyBinding);

    }

  }
}
