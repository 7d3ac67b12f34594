using Drarotro;
using Xunit;

namespace Da.Tests
{
    public class FlatRelationshipTests
    {
        [Fact]
        public void ToString_prints_the_fields()
        {
            var text = new FlatRelationship(1, 2, RelationshipType.StartFinish, 480).ToString();
            Assert.Matches(@"pred = 1\s+succ = 2\s+relType = StartFinish\s+lag = 480", text);
        }
    }
}
