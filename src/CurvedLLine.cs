using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Draws an L-shaped stroke down the left edge and along the bottom, with a rounded bend at the
/// bottom-left.
/// </summary>
public class CurvedLLine : VisualElement
{
	/// <summary>
	/// CornerRadius is stored but the drawing uses a fixed 10 px bend instead.
	/// </summary>
	private float _cornerRadius = 50f;
	public float CornerRadius
	{
		get => _cornerRadius;
		set => _cornerRadius = value;
	}

	private float _thickness    = 4f;
 	public float Thickness
	{
		get => _thickness;
		set => _thickness = value;
	}

	private Color _lineColor    = Color.white;
    public Color LineColor
	{
		get => _lineColor;
		set => _lineColor = value;
	}

	public CurvedLLine()
    {
        // register our custom drawing callback
        generateVisualContent += OnGenerateVisualContent;
        // repaint when size changes
        RegisterCallback<GeometryChangedEvent>(e => MarkDirtyRepaint());
    }

    private void OnGenerateVisualContent(MeshGenerationContext mgc)
    {
        var p = mgc.painter2D;
        // Start and bottom points are pushed out by half the thickness so the stroke covers the
        // edges instead of being cut off.
        var r = contentRect;

        // start: top-left corner (just above the rounded bend)
        Vector2 start = new Vector2(
            r.xMin,
            r.yMin - Thickness / 2
        );
        // the center‐left of the curve
        Vector2 c1  = new Vector2(
            r.xMin,
            r.yMax - 10f
        );
        // control‐point: bottom-left straight-down, for vertical tangent at end
        Vector2 c2  = new Vector2(
            r.xMin,
            r.yMax + Thickness / 2
        );
        // end point: just before the bottom-right corner
        Vector2 end = new Vector2(
            r.xMax - 10f,
            r.yMax + Thickness / 2
        );
		// line the rest of the way to the corner
		Vector2 endCorner = new Vector2(
            r.xMax, 
            r.yMax + Thickness / 2
        );

        p.strokeColor = LineColor;
		p.lineCap = LineCap.Round; // rounder ends
        p.lineWidth = Thickness;

        p.BeginPath();
        // start at the corner
        p.MoveTo(start);
        // rounded “L” corner via Bézier: top-left → bottom-left → bottom-right
        p.BezierCurveTo(c1, c2, end);
        p.LineTo(endCorner);

        // draw it
        p.Stroke();
	}
}
