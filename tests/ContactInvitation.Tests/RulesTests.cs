/*
 * Checks FormatAmount and GetLongMessage, which need no database, on fixed inputs.
 */
using Xunit;

namespace ContactInvitation.Tests
{
    /// <summary>Rules the jobs rest on that need no database.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Thousands are grouped with commas; EUR and USD keep two decimals, 12.345 giving 12.34,
        /// and LBP shows none.
        /// </summary>
        [Theory]
        [InlineData("1234567", "EUR", "1,234,567.00")]
        [InlineData("1234.5", "EUR", "1,234.50")]
        [InlineData("12.345", "USD", "12.34")]
        [InlineData("1234567.89", "LBP", "1,234,567")]
        public void FormatAmountGroupsThousandsAndKeepsTwoDecimals(string amount, string currency, string expected)
        {
            Assert.Equal(expected, new Functions().FormatAmount(amount, currency));
        }

        [Fact]
        public void LongMessagePartsEachCarryTheirHeaderAndOwnText()
        {
            // 500 characters: four parts of at most 153, the last with the remaining 41.
            string text = new string('a', 153) + new string('b', 153) + new string('c', 153) + new string('d', 41);
            string hex = new Functions().GetLongMessage(text);

            // Only the first part opens with 000040; every part then has the same header, the part
            // count 04, its own index 01 to 04, and each character as two hex digits, 61 for a.
            string part1 = "000040" + "050003C8" + "04" + "01" + string.Concat(System.Linq.Enumerable.Repeat("61", 153));
            string part2 = "050003C8" + "04" + "02" + string.Concat(System.Linq.Enumerable.Repeat("62", 153));
            string part3 = "050003C8" + "04" + "03" + string.Concat(System.Linq.Enumerable.Repeat("63", 153));
            string part4 = "050003C8" + "04" + "04" + string.Concat(System.Linq.Enumerable.Repeat("64", 41));
            Assert.Equal(part1 + part2 + part3 + part4, hex);
        }
    }
}
