using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace Tests
{
    // The catalogue's and scene 3's content that the jobs read, played from a match started from the menu.
    public class ContentTests : PlayTest
    {
        private static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        // 2.13: the mission panel lists mission 0's targets, a row each with its text, none done yet.
        [Fact]
        public void TheMissionPanelListsTheMissionsTargets()
        {
            StartMatch();
            var rows = Field<List<ToggleCheck>>(UnityEngine.Object.FindObjectOfType<MissionPanel>(), "_targetItems");
            Assert.All(rows, row => Assert.True(row.IsActive));
            // The text is the string table's, or shows the target's key where the table holds none.
            Assert.Collection(rows, row => Assert.Contains("target_destroy_wave", Field<TMPro.TMP_Text>(row, "_text").text),
                row => Assert.Contains("target_keep_town_hall", Field<TMPro.TMP_Text>(row, "_text").text));
            Assert.All(rows, row => Assert.False(Field<UnityEngine.RectTransform>(row, "_checkOnMark").gameObject.activeSelf));
        }

    }
}
