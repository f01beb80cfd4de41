/*
 * Keeps timed entries, each pairing the moment it happened with how long it lasted, in one shared
 * list that is loaded lazily from an XML file and written back only after a change. The first read
 * of Records calls Load, which fills the list from Record elements under a Records root. Clear,
 * Add and Remove go through Records and set the dirty flag, and Save writes the whole list through
 * FileHelper.SafeSaveFile only when that flag is set. RecordItem reads and writes the same two
 * attributes on a System.Xml element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.IO;

namespace MelteRel.Rubic.Timer
{
    public class RecordItem
    {
        public RecordItem() { }
        
        private DateTime mHappenTime;
        public DateTime HappenTime
        {
            get { return mHappenTime; }
            set { mHappenTime = value; }
        }
        
        private TimeSpan mSpan;
        public TimeSpan Span
        {
            get { return mSpan; }
            set { mSpan = value; }
        }
        
        /// <summary>
        /// Uses the same attribute names and formats as RecordManager.Save, so the output of either
        /// can be read by the other reader.
        /// </summary>
        public void SaveToXmlNode(XmlElement node)
        {
            // Span is stored as raw ticks, for example 1.5 seconds becomes 15000000. HappenTime
            // uses the round-trip format, which DateTime.Parse reads back under any culture.
            node.SetAttribute("HappenTime", mHappenTime.ToString("o"));
            node.SetAttribute("Span", mSpan.Ticks.ToString());
        }
        
        /// <summary>
        /// A missing attribute leaves that field unchanged, which on a new item means
        /// DateTime.MinValue or TimeSpan.Zero. A malformed value throws FormatException.
        /// </summary>
        public void LoadFromXmlNode(XmlElement node)
        {
            if (node.Attributes["HappenTime"] != null)
            {
                mHappenTime = DateTime.Parse(node.Attributes["HappenTime"].Value);
            }
            
            if (node.Attributes["Span"] != null) mSpan = new TimeSpan(long.Parse(node.Attributes["Span"].Value));
        }
    }
    
    public class RecordItemCollection : List<RecordItem>
    {
        public RecordItemCollection() { }
        
        public RecordItemCollection(IEnumerable<RecordItem> items)
        {
            foreach (RecordItem item in items)
            {
                Add(item);
            }
        }
    }

    public class RecordManager
    {
        private const string DefaultFile = "Records.xml";
        
        private static RecordManager mInstance;
        /// <summary>
        /// Creates the manager on the first read; the private constructor makes this the only way
        /// to get one.
        /// </summary>
        public static RecordManager Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new RecordManager();
                return mInstance;
            }
        }
        
        private RecordManager()
        {
        }
        
        private RecordItemCollection mRecords = new RecordItemCollection();
        public RecordItemCollection Records
        {
            get
            {
                // The first read loads DefaultFile. Clear, Add and Remove go through this read too,
                // so they change the stored list and Save keeps the records already in the file.
                if (!mIsLoaded) Load();
                return mRecords;
            }
        }
        
        /// <summary>
        /// mIsLoaded is set only after a file has been parsed without error. mIsDirty is set by
        /// Clear, Add and Remove and is checked by Save.
        /// </summary>
        private bool mIsLoaded = false;
        private bool mIsDirty = false;
        
        public void Clear()
        {
            Records.Clear();
            mIsDirty = true;
        }
        
        public void Add(RecordItem item)
        {
            Records.Add(item);
            mIsDirty = true;
        }
        
        public void Remove(RecordItem item)
        {
            Records.Remove(item);
            mIsDirty = true;
        }
        
        public void Load(string fileName)
        {
            // After one successful load, every further call returns at once, even with another
            // file name. A missing file returns before mIsLoaded is set, so each later Records
            // read checks for the file again.
            if (!File.Exists(fileName) || mIsLoaded) return;
            
            // If reading or parsing throws after this point, the list stays empty and mIsLoaded
            // stays false. The next Records read then retries, and the exception reaches whoever
            // read Records.
            mRecords.Clear();
            try
            {
                XDocument doc;
                using (XmlReader reader = XmlReader.Create(fileName, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    doc = XDocument.Load(reader);
                }
                // Unlike LoadFromXmlNode, a Record element without HappenTime or Span raises a
                // NullReferenceException here instead of being tolerated.
                mRecords = new RecordItemCollection(from xRecord
                                                    in doc.Root.Elements("Record")
                                                    select new RecordItem
                                                    {
                                                        HappenTime = DateTime.Parse(xRecord.Attribute("HappenTime").Value),
                                                        Span = new TimeSpan(long.Parse(xRecord.Attribute("Span").Value))
                                                    });
            }
            catch
            (Exception ex)
            {
                throw ex;
            }
            // This comes after the try, so a failed parse never marks the records as loaded.
            mIsLoaded = true;
        }
        
        public void Load()
        {
            Load(DefaultFile);
        }
        
        public void Save(string fileName)
        {
            // Without a prior Clear, Add or Remove, nothing is written, even when fileName differs
            // from the file that was loaded.
            if (!mIsDirty) return;
            
            try
            {
                XDocument doc = new XDocument(new XDeclaration("1.0", null, null) );
                // Records are written in list order. After Clear, for example, the file gets a
                // Records root with no Record elements.
                XElement xRoot = new XElement("Records", from item
                                                         in mRecords
                                                         select new XElement("Record",
                                                                             new XAttribute("HappenTime",
                                                                                            item.HappenTime.ToString("o")),
                                                                             new XAttribute("Span",
                                                                                            item.Span.Ticks.ToString())
                                                                            )
                                            );
                doc.Add(xRoot);
                FileHelper.SafeSaveFile(fileName, doc);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        
        public void Save()
        {
            Save(DefaultFile);
        }
    }
}
