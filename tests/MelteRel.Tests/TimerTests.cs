using System;
using System.IO;
using System.Linq;
using System.Xml;
using MelteRel.Rubic.Timer;
using Xunit;

namespace MelteRel.Tests
{
    public class TimerTests : TestFolder
    {
        [Fact]
        public void LevelsSaveAndLoadBack()
        {
            LevelManager manager = LevelManager.Instance;
            manager.Levels.Clear();
            manager.Levels.Add(new Level { Name = "Beginner", MinSeconds = 60, MaxSeconds = 120 });
            manager.Levels.Add(new Level { Name = "Expert", MinSeconds = 10, MaxSeconds = 20 });
            manager.Save();
            manager.Levels.Clear();

            manager.Load();

            Assert.Equal(new[] { "Beginner:60:120", "Expert:10:20" },
                manager.Levels.Select(level => level.Name + ":" + level.MinSeconds + ":" + level.MaxSeconds));
            manager.Load("Missing.xml");
            Assert.Equal(2, manager.Levels.Count);
        }

        [Fact]
        public void RecordsSaveAndLoadBack()
        {
            RecordManager manager = RecordManager.Instance;
            manager.Save();
            Assert.False(File.Exists("Records.xml"));
            DateTime time = new DateTime(2026, 12, 13, 18, 30, 5);
            TimeSpan span = TimeSpan.FromMilliseconds(15230);

            manager.Add(new RecordItem { HappenTime = time, Span = span });
            manager.Save();

            RecordItem loaded = Assert.Single(manager.Records);
            Assert.Equal(time, loaded.HappenTime);
            Assert.Equal(span, loaded.Span);
        }

        [Fact]
        public void RecordItemRoundTripsThroughAnXmlNode()
        {
            RecordItem item = new RecordItem { HappenTime = new DateTime(2026, 1, 2, 3, 4, 5), Span = TimeSpan.FromSeconds(1.5) };
            XmlElement node = new XmlDocument().CreateElement("Record");
            item.SaveToXmlNode(node);
            RecordItem back = new RecordItem();

            back.LoadFromXmlNode(node);

            Assert.Equal(item.HappenTime, back.HappenTime);
            Assert.Equal(item.Span, back.Span);
        }
    }
}
