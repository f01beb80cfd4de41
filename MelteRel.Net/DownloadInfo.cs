/*
 * Describes one download: the source URI, the folder and optional new name to save under, the
 * number of chunks and a note. Setting the URI derives a default file name from its path. On first
 * read, LocalFileName joins the folder with the rename or that default name, moves to a numbered
 * name if that file already exists, and caches the result. SaveToXmlNode and LoadFromXmlNode use
 * the same attribute names, so a saved entry restores its earlier chosen file name.
 */
using System;
using System.Xml;
using System.IO;

namespace MelteRel.Net
{
    public class DownloadInfo
    {
        Uri mUri;
        string mLocalFileName = string.Empty;
        string mDefaultFileName = string.Empty;
        string mRenameName = string.Empty;
        string mLocalPath = string.Empty;
        string mNote = string.Empty;
        readonly object mLock = new object();
        /// <summary>
        /// The shorter constructors keep this part count; the full constructor and a loaded
        /// ChunkCount attribute replace it.
        /// </summary>
        int mChunkCount = 4;

        public DownloadInfo()
        { }
        public DownloadInfo(string uri)
        {
            // new Uri throws on a relative or malformed string, so no object is built from such
            // input.
            mUri = new Uri(uri);
            AnalyseUri();
        }
        public DownloadInfo(string uri, string localPath, string rename, 
            int chunkCount, string note)
        {
            mUri = new Uri(uri);
            mLocalPath = localPath;
            mRenameName = rename;
            mChunkCount = chunkCount;
            mNote = note;
            AnalyseUri();
        }

        /// <summary>
        /// Download Uri
        /// </summary>
        public Uri Uri
        {
            get { return mUri; }
            set 
            { 
                mUri = value;
                this.AnalyseUri();
            }
        }
        /// <summary>
        /// 保存的本地文件名。如果Rename不为Empty,则为Rename值，
        /// 否则返回从Uri中分析的值。
        /// </summary>
        public string LocalFileName
        {
            get 
            {
                // The name is worked out once, under a lock so that parts asking together get the
                // same name, and cached. Later changes to LocalPath or RenameName do not change a
                // name that is already cached.
                lock (mLock)
                if (string.IsNullOrEmpty(mLocalFileName))
                {
                    // A non-empty RenameName wins over the name taken from the URI; an empty
                    // LocalPath makes Path.Combine return the bare name, relative to the current
                    // directory.
                    if (!string.IsNullOrEmpty(mRenameName))
                        mLocalFileName = Path.Combine(mLocalPath, mRenameName);
                    else
                        mLocalFileName = Path.Combine(mLocalPath, mDefaultFileName);

                    // Example: with report.zip already present this becomes report(1).zip, or
                    // report(2).zip if that exists too.
                    if (File.Exists(mLocalFileName))
                    {
                        mLocalFileName = this.CreateFileName(mLocalFileName);
                    }
                }
                return mLocalFileName; 
            }
        }
        /// <summary>
        /// 本机存放的目录.
        /// </summary>
        public string LocalPath
        {
            get { return mLocalPath; }
            set { mLocalPath = value; }
        }
        /// <summary>
        /// 保存的新名称.
        /// </summary>
        public string RenameName
        {
            get { return mRenameName; }
            set { mRenameName = value; }
        }
        /// <summary>
        /// 下载文件时，要启动的线程数.
        /// </summary>
        public int ChunkCount
        {
            get { return mChunkCount; }
            set { mChunkCount = value; }
        }
        /// <summary>
        /// 备注
        /// </summary>
        public string Note
        {
            get { return mNote; }
            set { mNote = value; }
        }

        void AnalyseUri()
        {
            if (mUri == null) return;

            // Takes the last segment of the URI path, e.g. /files/a.zip gives a.zip; a path ending
            // in a slash gives an empty name.
            mDefaultFileName = Path.GetFileName(mUri.LocalPath);
        }
        private string CreateFileName(string fileName)
        {
            // Counts up from 1 until a free name is found; the folder always comes from
            // mLocalPath, not from the folder part of fileName.
            int index = 1;
            string ext = Path.GetExtension(fileName);
            string name = Path.GetFileNameWithoutExtension(fileName);
            string newFile = string.Format("{0}({1}){2}",
                name, index, ext);
            string distinctFileName = Path.Combine(mLocalPath, newFile);
            while (File.Exists(distinctFileName))
            {
                index++;
                newFile = string.Format("{0}({1}){2}", name, index, ext);
                distinctFileName = Path.Combine(mLocalPath, newFile);
            }
            return distinctFileName;
        }

        public void SaveToXmlNode(XmlElement node)
        {
            // Writes the cached field, not the property, so an empty string is saved if
            // LocalFileName was never read; mUri must be set or this throws.
            node.SetAttribute("Uri", mUri.ToString());
            node.SetAttribute("LocalFile", this.mLocalFileName);
            node.SetAttribute("Path", mLocalPath);
            node.SetAttribute("Rename", mRenameName);
            node.SetAttribute("ChunkCount", mChunkCount.ToString());
            node.SetAttribute("Note", mNote);
        }
        public void LoadFromXmlNode(XmlElement node)
        {
            // Every attribute is optional and a missing one keeps the current value. A stored
            // LocalFile fills the cache, so LocalFileName then returns it without the existence
            // check and renaming.
            if (node.Attributes["LocalFile"] != null)
                mLocalFileName = node.Attributes["LocalFile"].Value;
            if (node.Attributes["Path"] != null)
                mLocalPath = node.Attributes["Path"].Value;
            if (node.Attributes["Rename"] != null)
                mRenameName = node.Attributes["Rename"].Value;
            // int.Parse throws on text that is not a whole number, and nothing here catches it.
            if (node.Attributes["ChunkCount"] != null)
                mChunkCount = int.Parse(node.Attributes["ChunkCount"].Value);
            // Goes through the property, so the default file name is worked out from the loaded URI.
            if (node.Attributes["Uri"] != null)
                this.Uri = new Uri(node.Attributes["Uri"].Value);
            if (node.Attributes["Note"] != null)
                mNote = node.Attributes["Note"].Value;

        }
    }
}
