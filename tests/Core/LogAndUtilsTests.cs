/*
 * Checks that LogManager keeps every item added from parallel threads, and that
 * Utils.FormatFileName turns text with reserved characters into one valid file name.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VD.Core.Common;
using VD.Core.ErrorManagement;
using Xunit;

namespace TelmeLin.Tests.Core
{
    public class LogAndUtilsTests
    {
        [Fact]
        public void LogKeepsItemsAddedFromManyThreads()
        {
            int before = LogManager.Instance.Items.Count;
            // 2000 concurrent adds; a lost write would leave the count short of before plus 2000.
            Parallel.For(0, 2000, i => LogManager.Instance.Add(new LogItem { Type = LogItemType.Information, Description = "item " + i }));

            Assert.Equal(before + 2000, LogManager.Instance.Items.Count);
            // Distinct descriptions prove each index arrived once, rather than some twice and
            // others never.
            Assert.Equal(2000, LogManager.Instance.Items.Select(i => i.Description).Where(d => d.StartsWith("item ")).Distinct().Count());
        }

        [Fact]
        public void FormatFileNameMakesAValidWindowsName()
        {
            string name = Utils.FormatFileName("What? A <cat>: \"best\" of 1/2 | part*1.");

            // Each of ? < > : " / | * becomes an underscore, and the trailing dot is dropped.
            Assert.Equal("What_ A _cat__ _best_ of 1_2 _ part_1", name);
            Assert.Equal(name, Path.GetFileName(name));
        }
    }
}
