/*
 * Checks Ocr's row grouping, column splitting and text layout on boxes given out of order.
 */
using System.Collections.Generic;
using System.Linq;
using GqDesk;
using Xunit;

namespace GqDesk.Tests
{
    /// 识图结果的排版：按行归并、行内按列切开。
    public class OcrTests
    {
        /// <summary>
        /// Every box is 20 high, the row height the tolerances below are measured against.
        /// </summary>
        static OcrLine L(string t, float x, float y, float w = 40) { return new OcrLine { Text = t, X = x, Y = y, W = w, H = 20 }; }

        [Fact]
        public void RowsGroupByHeightThenColumnsSplitOnWideGaps()
        {
            // 乱序给框：同行的框高低差 8（容差为行高 0.6 倍），空框丢掉
            var lines = new List<OcrLine> { L("100", 155, 52), L("名称", 0, 0), L("", 100, 0), L("技术", 40, 50), L("数量", 70, 8), L("高新", 0, 50), L("认定", 85, 48) };
            var rows = Ocr.Rows(lines);
            Assert.Equal(2, rows.Count);
            // Within a row, boxes come out ordered by X: 0, 40, 85, 155.
            Assert.Equal(new[] { "高新", "技术", "认定", "100" }, rows[1].Select(l => l.Text));
            // 贴着的直接拼，间距 5 一个空格，间距 30（超过行高×0.55×2.2）制表符
            Assert.Equal(new[] { "名称\t数量", "高新技术 认定\t100" }, Ocr.ToText(lines).TrimEnd().Split('\n').Select(s => s.TrimEnd('\r')));
            Assert.Equal(new[] { "高新 技术 认定", "100" }, Ocr.Cells(rows[1]));
            Assert.Empty(Ocr.Cells(null));
        }
    }
}
