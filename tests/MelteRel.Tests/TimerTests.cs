/*
 * Tests the timer's level and record storage in XML files in the test's own current folder.
 * LevelManager and RecordManager are shared through Instance, so each test sets the state it
 * needs. The tests cover a save and reload of levels, a new record saved alongside ones already in
 * the file, and a single RecordItem saved to and loaded from an XmlElement.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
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
            // The shared instance may still hold levels from elsewhere, so the list is cleared
            // first.
            manager.Levels.Clear();
            manager.Levels.Add(new Level { Name = "Beginner", MinSeconds = 60, MaxSeconds = 120 });
            manager.Levels.Add(new Level { Name = "Expert", MinSeconds = 10, MaxSeconds = 20 });
            manager.Save();
            manager.Levels.Clear();

            manager.Load();

            Assert.Equal(new[] { "Beginner:60:120", "Expert:10:20" },
                manager.Levels.Select(level => level.Name + ":" + level.MinSeconds + ":" + level.MaxSeconds));
            // Loading a file that does not exist keeps the two levels already loaded.
            manager.Load("Missing.xml");
            Assert.Equal(2, manager.Levels.Count);
        }

        [Fact]
        public void NewRecordIsSavedWithTheStoredOnes()
        {
            RecordManager manager = RecordManager.Instance;
            manager.Save();
            // Saving with no records must not create Records.xml.
            Assert.False(File.Exists("Records.xml"));
            // Span is stored in ticks of 100 ns, so 10000000 is one second.
            File.WriteAllText("Records.xml", "<Records><Record HappenTime=\"2026-12-12T10:00:00\" Span=\"10000000\" /></Records>");
            DateTime time = new DateTime(2026, 12, 13, 18, 30, 5);
            TimeSpan span = TimeSpan.FromMilliseconds(15230);

            manager.Add(new RecordItem { HappenTime = time, Span = span });
            manager.Save();

            // The stored record comes first and the new one after it.
            Assert.Equal(new[] { new DateTime(2026, 12, 12, 10, 0, 0), time }, manager.Records.Select(record => record.HappenTime));
            // 15230 ms is saved as 152300000 ticks, next to the stored record's value, which is
            // written back unchanged.
            Assert.Equal(new[] { "10000000", span.Ticks.ToString() },
                XDocument.Load("Records.xml").Root.Elements("Record").Select(record => record.Attribute("Span").Value));
        }

        [Fact]
        public void RecordItemRoundTripsThroughAnXmlNode()
        {
            // 1.5 seconds checks that the part of a second survives the round trip.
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
