/*
 * Checks that the tool catalog has 41 entries with 41 distinct command types. Each type must be
 * public, non-abstract, implement IExternalCommand and have a parameterless constructor.
 */
using System.Linq;
using Autodesk.Revit.UI;
using WallSplitting;
using Xunit;

namespace PELBEZA.Tests
{
    public class PaletteTests
    {
        [Fact]
        public void EveryPaletteEntryIsACommandThePaletteCanCreate()
        {
            var tools = ToolCatalog.ToolList;
            Assert.Equal(41, tools.Count);
            // A duplicate command type would lower the distinct count below 41.
            Assert.Equal(41, tools.Select(t => t.CommandType).Distinct().Count());
            foreach (var tool in tools)
            {
                Assert.True(tool.CommandType.IsPublic && !tool.CommandType.IsAbstract, tool.CommandType.Name);
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(tool.CommandType), tool.CommandType.Name);
                Assert.NotNull(tool.CommandType.GetConstructor(System.Type.EmptyTypes));
            }
        }
    }
}
