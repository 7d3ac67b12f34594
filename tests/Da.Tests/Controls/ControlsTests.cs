using System.Linq;
using Controls;
using Xunit;

namespace Da.Tests
{
    public class ControlsTests
    {
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        public void SuperListBoxItem_keeps_each_flag_apart(int flag)
        {
            var set = Enumerable.Range(0, 5).Select(i => i == flag).ToArray();
            var item = new SuperListBoxItem(7, "", 3, 2, set[0], set[1], set[2], set[3], set[4]);
            Assert.Equal(set, new[] { item.IsSelectable, item.IsHighlightable, item.IsHighlighted, item.IsCollapsed, item.IsFilteredOut });
            Assert.Equal((7, 3, 2), (item.Id, item.ParentId, item.TemplateId));
        }

        [Fact]
        public void SuperGridBoxController_holds_its_columns_and_clears_them()
        {
            var controller = new SuperGridBoxController();
            var id = new SuperGridBoxColumn(0, "Id", 0, null, 0, 130.0);
            var pending = new SuperGridBoxColumn(2, "Period Start\nPend. Accel.", 1, 2, 1, 80.0);
            controller.AddColumns(new[] { id });
            controller.AddColumns(new[] { pending });
            Assert.Equal(new[] { id, pending }, controller.Columns);
            Assert.True(id.IsFrozen);
            Assert.False(pending.IsFrozen);
            controller.ClearColumns();
            Assert.Empty(controller.Columns);
        }
    }
}
