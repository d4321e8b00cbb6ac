#define NOT_FOR_LINUX

using System.Diagnostics;
using System.IO;

namespace DLib.Common
{
  public class DBLock
  {
    public const string LOCK_FILE_NAME = "lockfile.dat";

    public const int LF_PID_INDEX = 0;
    public const int LF_NAME_INDEX = 1;

    private string m_lockFileName;

    public DBLock(string dbPath)
    {
      m_lockFileName = dbPath + LOCK_FILE_NAME;
    }

    public bool LockFileExists()
    {
      return File.Exists(m_lockFileName);
    }

    /// <summary>
    /// Verifies if another process is using the mapped files or, if not, was there a clean shutdown.
    /// </summary>
    /// <returns>If TRUE can safely begin mapping memory for use, if FALSE do not try to use the memory.
    /// Check logs for more information.</returns>
    public bool CleanShutdown()
    {
      // Is there another process that has the lock,
      if (OtherProcessHasLock()) { return true; }

      // Check if lock file exists and if can not get the lock
      if (LockFileExists() && !HasLock())
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Lock memory for use by the current process by creating a
    /// locked file with the current process information
    /// </summary>
    /// <returns>Returns TRUE if succeeded, FALSE otherwise</returns>
    public bool Lock()
    {
      // If is another process that has the lock
      if (OtherProcessHasLock()) { return false; }

      // Create lock file
      string[] textLines = new string[2];
      textLines[LF_PID_INDEX] = Process.GetCurrentProcess().Id.ToString();
      textLines[LF_NAME_INDEX] = Process.GetCurrentProcess().ProcessName;
      File.WriteAllLines(m_lockFileName, textLines);

      return true;
    }

    /// <summary>
    /// Unlocks memory, if the current process is the one that locked it.
    /// </summary>
    public void Unlock()
    {
      // Remove lock file if owned by this process
      if (HasLock())
      {
        File.Delete(m_lockFileName);
      }
    }

    public bool HasLock()
    {
      #if NOT_FOR_LINUX
      if (LockFileExists())
      {
        string[] lockedLines = File.ReadAllLines(m_lockFileName);
        try
        {
          Process currentProc = Process.GetCurrentProcess();
          return (currentProc.ProcessName == lockedLines[LF_NAME_INDEX]) &&
            (currentProc.Id == int.Parse(lockedLines[LF_PID_INDEX]));
        }
        catch (System.Exception)
        {
        }
      }
      #endif
      return false;
    }

    public bool OtherProcessHasLock()
    {
      #if NOT_FOR_LINUX
      if (LockFileExists())
      {
        string[] lockedLines = File.ReadAllLines(m_lockFileName);
        try
        {
          Process currentProc = Process.GetCurrentProcess();
          Process fileProc = Process.GetProcessById(int.Parse(lockedLines[LF_PID_INDEX]));
          return (fileProc.ProcessName == lockedLines[LF_NAME_INDEX]) &&
            !(currentProc.Id == fileProc.Id);
        }
        catch (System.Exception)
        {
        }
      }
      #endif
      return false;
    }

  }
}
