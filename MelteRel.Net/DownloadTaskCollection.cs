/*
 * Keeps a list of download tasks and moves it to and from an XmlDocument. Loading builds one task
 * from each child element of the document's root. Saving writes a DownloadTasks root that holds
 * one DownloadTask element per task, named by the task's local file name.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Diagnostics;

namespace MelteRel.Net
{
  /// <summary>
  /// 下载任务集合类
  /// </summary>
  public class DownloadTaskCollection : List<DownloadTask>
  {
    public DownloadTaskCollection()
    {
    }

    /// <summary>
    /// 从Xml文件载入下载任务集合
    /// </summary>
    /// <param name="doc"></param>
    public void LoadFromXmlFile(XmlDocument doc)
    {
      DownloadTask task = null;

      foreach (XmlElement element in doc.DocumentElement.ChildNodes)
      {
        // A child that fails to load is logged to debug output and skipped, so the rest still
        // load; the failed task is never added.
        try
        {
          task = new DownloadTask();
          task.LoadFromXmlNode(element);
          this.Add(task);
        }catch(Exception ex)
        {
          Debug.WriteLine(ex.Message);
        }
      }
    }

    /// <summary>
    /// 保存下载任务集合到Xml
    /// </summary>
    /// <param name="doc"></param>
    public void SaveToXmlFile(XmlDocument doc)
    {
      XmlElement parentElement = doc.CreateElement("DownloadTasks");
      // The root is appended straight to the document, so the document must not have a root
      // element yet.
      doc.AppendChild(parentElement);

      XmlElement childElement;
      foreach (DownloadTask task in this)
      {
        childElement = doc.CreateElement("DownloadTask");
        childElement.SetAttribute("Name", task.DownloadInfo.LocalFileName);

        task.SaveToXmlNode(childElement);

        parentElement.AppendChild(childElement);
      }
    }
  }
}
