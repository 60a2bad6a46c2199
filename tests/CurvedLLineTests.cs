/*
 * Checks the path a CurvedLLine strokes for a 200 by 100 box at thickness 4: a curve down the left
 * side that turns into the bottom edge, then a line out to the right side.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class CurvedLLineTests
{
    [Fact]
    public void Repaint_StrokesFromTopLeftDownAndAlongTheBottom()
    {
        var line = new CurvedLLine { Thickness = 4 };
        Painter2D painter = null;
        line.generateVisualContent += context => painter = context.painter2D;
        // Assigning layout runs the repaint that hands over the painter. The points sit half the
        // thickness outside the box, at y -2 and y 102.
        line.layout = new Rect(0, 0, 200, 100);

        Assert.Equal(new[] { "BeginPath", "MoveTo", "BezierCurveTo", "LineTo", "Stroke" }, painter.path.Select(p => p.command));
        Assert.Equal(new Vector2(0, -2), painter.path[1].points[0]);
        Assert.Equal(new[] { new Vector2(0, 90), new Vector2(0, 102), new Vector2(190, 102) }, painter.path[2].points);
        Assert.Equal(new Vector2(200, 102), painter.path[3].points[0]);
        Assert.Equal(4, painter.lineWidth);
    }
}
