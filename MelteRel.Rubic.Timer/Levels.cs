/*
 * Keeps one shared list of named levels, each with a minimum and a maximum number of seconds, and
 * saves it to or loads it from an XML file. The file has a Levels root with one Level element per
 * entry, carrying Name, MaxSeconds and MinSeconds attributes. LevelManager.Instance gives the
 * single manager, and Levels stays empty until Load reads a file or callers add entries. Save
 * builds the whole document from the current list and passes it to FileHelper.SafeSaveFile, while
 * Load replaces the list with the file's contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.Linq;

namespace MelteRel.Rubic.Timer
{
    public class Level
    {
        public Level() { }

        private int mMaxSeconds;
        public int MaxSeconds
        {
            get { return mMaxSeconds; }
            set { mMaxSeconds = value; }
        }

        private int mMinSeconds;
        public int MinSeconds
        {
            get { return mMinSeconds; }
            set { mMinSeconds = value; }
        }

        private string mName;
        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }
    }

    public class LevelCollection : List<Level>
    {
        public LevelCollection() { }

        /// <summary>
        /// Copies the given levels in their enumeration order.
        /// </summary>
        public LevelCollection(IEnumerable<Level> levels)
        {
            foreach (Level item in levels)
            {
                Add(item);
            }
        }
    }

    public class LevelManager
    {
        #region Instance properties

        private const string DefaultName = "Levels.xml";

        private static LevelManager mInstance;
        /// <summary>
        /// Creates the manager on the first read; the constructor is private, so this property is
        /// the only way to get one.
        /// </summary>
        public static LevelManager Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new LevelManager();
                return mInstance;
            }
        }

        #endregion

        private LevelManager()
        {
        }

        private LevelCollection mLevels = new LevelCollection();
        /// <summary>
        /// Returns the live list, so callers add and remove levels on it directly. Load first
        /// clears the old collection and then assigns a new one, so a reference taken before Load
        /// ends up empty and never sees the loaded levels.
        /// </summary>
        public LevelCollection Levels
        {
            get { return mLevels; }
        }

        public void Save(string fileName)
        {
            try
            {
                XDocument doc = new XDocument(new XDeclaration("1.0", null, null));
                // XElement enumerates the query right here. An empty list gives an empty Levels
                // root, and a level whose Name is null makes the XAttribute constructor throw
                // before anything is written.
                XElement xRoot = new XElement("Levels",
                    from item
                    in mLevels
                    select new XElement("Level", new XAttribute("Name", item.Name), new XAttribute("MaxSeconds", item.MaxSeconds), new XAttribute("MinSeconds", item.MinSeconds))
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
            Save(DefaultName);
        }
        
        public void Load()
        {
            Load(DefaultName);
        }
        
        public void Load(string fileName)
        {
            // A missing file leaves the current list as it is. An existing file clears the list
            // first, so if reading or parsing then throws, the list stays empty.
            if (!File.Exists(fileName)) return;
            
            mLevels.Clear();
            try
            {
                XDocument doc;
                // DTDs are skipped and no external resources are resolved while reading.
                using (XmlReader reader = XmlReader.Create(fileName, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    doc = XDocument.Load(reader);
                }
                // Every Level element needs all three attributes. A missing attribute gives a
                // NullReferenceException and a non-numeric seconds value gives a FormatException,
                // and both are raised inside the try while the collection is built. Other child
                // elements of the root are ignored.
                mLevels = new LevelCollection(from xLevel
                                              in doc.Root.Elements("Level")
                                              select new Level
                                              {
                                                  Name = xLevel.Attribute("Name").Value,
                                                  MaxSeconds = int.Parse(xLevel.Attribute("MaxSeconds").Value),
                                                  MinSeconds = int.Parse(xLevel.Attribute("MinSeconds").Value)
                                              });
            }
            catch
            (Exception ex)
            {
                throw ex;
            }
        }
    }
}
