using System;
using System.Text;
using UnityEngine;

/// <summary>
/// The log header: the first entry of every run's log, saying what is running, where and how it
/// was started, so a log sent in by a user can be read without asking.
/// </summary>
public partial class BootstrapManager
{
    void WriteLogHeader()
    {
        var header = new StringBuilder();
        header.AppendLine("==================================================");
        header.AppendLine(ApplicationManager.XR_PRODUCT_GROUP_NAME + " " + Application.version);
        header.AppendLine("Started:          " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
        header.AppendLine("Operating system: " + Environment.OSVersion + (Environment.Is64BitProcess ? " (64-bit)" : " (32-bit)"));
        header.AppendLine("Processors:       " + Environment.ProcessorCount);
        header.AppendLine("Command line:     " + string.Join(" ", Environment.GetCommandLineArgs()));
        header.AppendLine("Ignore proxy:     " + ApplicationManager.Instance.UseNullProxy);
        header.AppendLine("Data folder:      " + Application.persistentDataPath);
        header.AppendLine("Common folder:    " + ApplicationManager.XR_COMMON_FOLDER_PATH);
        header.Append("==================================================");

        Debug.Log(header.ToString());
    }
}
