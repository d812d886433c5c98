/*
 * Provides an interactive editor for a turned part's contour, drawn in the upper half of a stock
 * rectangle with the Z axis running leftward from Z0. Canvas clicks and the point editor change
 * the _points list; each such change refreshes the list box and calls Redraw, which rebuilds every
 * shape on the canvas from the current fields. CreateMachinedContour expands the radius and
 * chamfer corners into arc and chamfer points. CreateMaterialPolygon closes that contour against
 * the stock top edge. GenerateToolpaths intersects evenly spaced parallel lines with that polygon
 * to produce the roughing passes in _toolpaths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NcCodeEditor;

public partial class TurningContourWindow : Window
{
    /// <summary>
    /// Pixel margins around the stock drawing; GetDrawingView subtracts them before choosing the
    /// scale, and HasValidDrawingArea's size limits keep the space left over positive.
    /// </summary>
    private const double MarginLeft = 54;
    private const double MarginRight = 28;
    private const double MarginVertical = 42;

    /// <summary>
    /// User contour points in list order, each with X between 0 and _diameter and Z between
    /// -_length and 0; the list box mirrors this list index for index.
    /// </summary>
    private readonly List<ContourPoint> _points = [];
    /// <summary>
    /// Generated passes as sampled polylines; handlers that edit points or set a new valid stock
    /// empty it, so passes are only shown for the contour they were built from.
    /// </summary>
    private readonly List<List<ContourPoint>> _toolpaths = [];
    /// <summary>
    /// Stock size fields, written directly by the TryPositive out arguments, so a rejected entry
    /// leaves 0 or a non-positive value here until a valid one arrives.
    /// </summary>
    private double _diameter = 60;
    private double _length = 100;
    /// <summary>
    /// Stays false while InitializeComponent sets XAML values, so text-changed and size events
    /// raised before the named controls exist are ignored.
    /// </summary>
    private bool _ready;

    public TurningContourWindow()
    {
        InitializeComponent();
        _ready = true;
        Redraw();
    }

    private void StockValue_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_ready) return;
        // When the diameter fails to parse, the length is not read again; the short-circuit leaves
        // _length at its previous value.
        if (!TryPositive(StockDiameterBox.Text, out _diameter) || !TryPositive(StockLengthBox.Text, out _length))
        {
            StatusText.Text = "Bitte einen gültigen Rohteildurchmesser und eine gültige Länge eingeben.";
            DrawingCanvas.Children.Clear();
            return;
        }
        ClearToolpaths();
        // Points outside the new stock are dropped rather than clamped, e.g. after shrinking the
        // diameter from 60 to 40, a point at X 50 is removed.
        _points.RemoveAll(point => point.X < 0 || point.X > _diameter || point.Z > 0 || point.Z < -_length);
        RefreshPointList();
        StatusText.Text = "Rohteil aktualisiert. Klicken Sie in die obere Werkstückhälfte, um Konturpunkte zu setzen.";
        Redraw();
    }

    private void DrawingCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!HasValidDrawingArea()) return;
        var point = e.GetPosition(DrawingCanvas);
        // Clicks outside the stock's upper half are ignored; the point is rounded to 0.1 and
        // appended after the last point.
        if (!TryCanvasToContour(point, out var contour)) return;
        ClearToolpaths();
        _points.Add(contour);
        RefreshPointList();
        Redraw();
        StatusText.Text = $"Konturpunkt {_points.Count}: X{Format(contour.X)} Z{Format(contour.Z)}";
    }

    private void DrawingCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var point = e.GetPosition(DrawingCanvas);
        // TryCanvasToContour also checks the drawing area, so the readout shows dashes whenever
        // the cursor is off the upper stock half.
        CursorPositionText.Text = TryCanvasToContour(point, out var contour)
            ? $"X {Format(contour.X),7}   Z {Format(contour.Z),8}"
            : "X –   Z –";
    }

    private void PointList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var index = PointList.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected; the upper bound also guards against a list
        // that is briefly longer than _points.
        var hasSelection = index >= 0 && index < _points.Count;
        ApplyPointButton.IsEnabled = hasSelection;
        DeletePointButton.IsEnabled = hasSelection;
        if (!hasSelection)
        {
            PointXBox.Clear();
            PointZBox.Clear();
            EdgeTypeBox.SelectedIndex = 0;
            EdgeValueBox.Clear();
            return;
        }

        var point = _points[index];
        PointXBox.Text = Format(point.X);
        PointZBox.Text = Format(point.Z);
        // The combo box order is assumed to be Sharp, Radius, Chamfer, matching the tags that
        // ApplyPoint_Click reads back.
        EdgeTypeBox.SelectedIndex = point.Treatment switch
        {
            EdgeTreatment.Radius => 1,
            EdgeTreatment.Chamfer => 2,
            _ => 0
        };
        // Sharp points carry a value of 0, so the value box is left blank instead of showing 0.
        EdgeValueBox.Text = point.Treatment == EdgeTreatment.Sharp ? string.Empty : Format(point.TreatmentValue);
    }

    private void ApplyPoint_Click(object sender, RoutedEventArgs e)
    {
        var index = PointList.SelectedIndex;
        if (index < 0 || index >= _points.Count) return;
        // Both the current and the invariant culture are tried, and the same stock bounds as
        // StockValue_Changed apply, so an edited point stays inside the rectangle.
        if (!TryNumber(PointXBox.Text, out var x) || !TryNumber(PointZBox.Text, out var z) ||
            x < 0 || x > _diameter || z > 0 || z < -_length)
        {
            StatusText.Text = $"Punkt liegt außerhalb des Rohteils: X 0 bis {Format(_diameter)}, Z {Format(-_length)} bis 0.";
            return;
        }

        // The treatment comes from the selected item's Tag string; a missing item or tag falls
        // back to Sharp.
        var selectedType = (EdgeTypeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
        var treatment = selectedType switch
        {
            "Radius" => EdgeTreatment.Radius,
            "Chamfer" => EdgeTreatment.Chamfer,
            _ => EdgeTreatment.Sharp
        };
        // The end points have only one neighbour, so CreateMachinedContour would leave them
        // unchanged; they are rejected here instead.
        if (treatment != EdgeTreatment.Sharp && (index == 0 || index == _points.Count - 1))
        {
            StatusText.Text = "Radius und Fase können nur auf innere Konturpunkte angewendet werden.";
            return;
        }
        // Stays 0 for Sharp, so any old treatment value is discarded when a corner is reset to
        // sharp.
        var value = 0.0;
        if (treatment != EdgeTreatment.Sharp && !TryPositive(EdgeValueBox.Text, out value))
        {
            StatusText.Text = "Bitte einen Radius beziehungsweise eine Fasenlänge größer als 0 eingeben.";
            return;
        }

        ClearToolpaths();
        // The record is replaced, not mutated, and all values are rounded to three decimals to
        // match the display format.
        _points[index] = new ContourPoint(Math.Round(x, 3), Math.Round(z, 3), treatment, Math.Round(value, 3));
        RefreshPointList(index);
        Redraw();
        StatusText.Text = $"Konturpunkt {index + 1} wurde aktualisiert.";
    }

    private void DeletePoint_Click(object sender, RoutedEventArgs e)
    {
        var index = PointList.SelectedIndex;
        if (index < 0 || index >= _points.Count) return;
        ClearToolpaths();
        _points.RemoveAt(index);
        // Keeps a selection on the point that moved into the deleted slot, or on the new last
        // point; an emptied list passes -1.
        RefreshPointList(Math.Min(index, _points.Count - 1));
        Redraw();
    }

    private void UndoPoint_Click(object sender, RoutedEventArgs e)
    {
        if (_points.Count == 0) return;
        ClearToolpaths();
        // Removes the most recently added point, because clicks always append to the end of the
        // list.
        _points.RemoveAt(_points.Count - 1);
        RefreshPointList();
        Redraw();
    }

    private void ClearPoints_Click(object sender, RoutedEventArgs e)
    {
        ClearToolpaths();
        _points.Clear();
        RefreshPointList();
        Redraw();
    }

    private void GenerateToolpaths_Click(object sender, RoutedEventArgs e)
    {
        // One point gives the polygon no contour edge to cut against.
        if (_points.Count < 2)
        {
            StatusText.Text = "Für Werkzeugbahnen werden mindestens zwei Konturpunkte benötigt.";
            return;
        }
        // The angle is in degrees: 0 gives passes running along Z, and 90 gives passes running
        // along X as facing cuts.
        if (!TryPositive(DepthOfCutBox.Text, out var depthOfCut) ||
            !TryNumber(ToolpathAngleBox.Text, out var angleDegrees) ||
            angleDegrees is < 0 or > 90)
        {
            StatusText.Text = "Zustellung muss größer als 0 sein; der Winkel muss zwischen 0° und 90° liegen.";
            return;
        }

        _toolpaths.Clear();
        // Built from the machined contour, so radii and chamfers shape the material that the
        // passes cover.
        var material = CreateMaterialPolygon();
        var angle = angleDegrees * Math.PI / 180.0;
        // Direction is the pass line in (X, Z) and the normal is perpendicular to it; at 0° the
        // direction is (0, 1) and the normal (1, 0), so each pass is a line of constant X.
        var directionX = Math.Sin(angle);
        var directionZ = Math.Cos(angle);
        var normalX = Math.Cos(angle);
        var normalZ = -Math.Sin(angle);
        // Projecting every polygon corner onto the normal gives the band that the material
        // occupies across the pass direction.
        var projections = material.Select(point => normalZ * point.Z + normalX * point.X).ToArray();
        var minimumProjection = projections.Min();
        var maximumProjection = projections.Max();
        var projectionStep = depthOfCut * Math.Sqrt(4 * normalX * normalX + normalZ * normalZ);
        // Each pass line is sampled from -rayLength to +rayLength around its closest point to the
        // origin; 1.5 times the stock diagonal reaches past every polygon corner. For 100 by 60
        // the half-length is about 174.9.
        var rayLength = Math.Sqrt(_length * _length + _diameter * _diameter) * 1.5;
        // Starts one step below the outermost corner, so no pass runs along the stock edge itself.
        var projection = maximumProjection - projectionStep;
        var safetyCounter = 500;

        // Each pass is a line at a fixed projection onto the cut normal, stepping down from the
        // outer material edge so that passes lie the depth of cut apart on the part. X is a
        // diameter, so at 0° the step is twice the depth (depth 2 gives 4 diameter units) and at
        // 90° it is the depth itself. The counter caps the loop at 500 passes.
        while (projection > minimumProjection && safetyCounter-- > 0)
        {
            List<ContourPoint>? segment = null;
            // 1001 samples per line; for 100 by 60 stock they lie about 0.35 apart, so pass ends
            // stop up to one spacing short of the boundary.
            for (var i = 0; i <= 1000; i++)
            {
                var parameter = -rayLength + 2.0 * rayLength * i / 1000.0;
                var point = new ContourPoint(
                    normalX * projection + directionX * parameter,
                    normalZ * projection + directionZ * parameter);
                if (IsInsidePolygon(point, material))
                {
                    segment ??= [];
                    segment.Add(point);
                    continue;
                }

                // A run of inside samples ends at the first outside sample; a single inside sample
                // is dropped because it cannot form a line.
                if (segment is { Count: > 1 })
                {
                    _toolpaths.Add(segment);
                }

                segment = null;
            }

            // A run that is still open at the last sample is kept as well.
            if (segment is { Count: > 1 })
            {
                _toolpaths.Add(segment);
            }

            projection -= projectionStep;
        }

        Redraw();
        StatusText.Text = $"{_toolpaths.Count} Werkzeugbahnen erzeugt – Zustellung {Format(depthOfCut)}, Winkel {Format(angleDegrees)}°.";
    }

    private List<ContourPoint> CreateMachinedContour()
    {
        // With fewer than three points there is no inner corner; a copy is returned, so callers
        // may reorder it freely.
        if (_points.Count < 3) return _points.ToList();
        var output = new List<ContourPoint>();
        for (var index = 0; index < _points.Count; index++)
        {
            var point = _points[index];
            // End points, sharp corners and zero values are copied unchanged; the neighbours below
            // always come from the original points, not from the output.
            if (index == 0 || index == _points.Count - 1 ||
                point.Treatment == EdgeTreatment.Sharp || point.TreatmentValue <= 0)
            {
                output.Add(point);
                continue;
            }

            var previous = _points[index - 1];
            var next = _points[index + 1];
            var previousLength = Distance(point, previous);
            var nextLength = Distance(point, next);
            // A zero-length neighbour edge gives no direction to cut along.
            if (previousLength < 0.0001 || nextLength < 0.0001)
            {
                output.Add(point);
                continue;
            }

            if (point.Treatment == EdgeTreatment.Chamfer)
            {
                // Each chamfer leg is capped at 45% of the shorter adjacent edge, so two treated
                // corners on one edge cannot overlap; e.g. value 2 with edges 10 and 3 gives 1.35.
                var distance = Math.Min(point.TreatmentValue, Math.Min(previousLength, nextLength) * 0.45);
                output.Add(MoveTowards(point, previous, distance));
                output.Add(MoveTowards(point, next, distance));
                continue;
            }

            // Unit vectors point from the corner toward each neighbour; their dot product is the
            // cosine of the corner angle.
            var previousDirectionX = (previous.X - point.X) / previousLength;
            var previousDirectionZ = (previous.Z - point.Z) / previousLength;
            var nextDirectionX = (next.X - point.X) / nextLength;
            var nextDirectionZ = (next.Z - point.Z) / nextLength;
            // Clamp keeps rounding error from pushing the cosine outside Acos's domain, which
            // would return NaN.
            var interior = Math.Acos(Math.Clamp(
                previousDirectionX * nextDirectionX + previousDirectionZ * nextDirectionZ, -1, 1));
            // Tangent length for a fillet of radius r is r / tan(θ/2); for a 90° corner with
            // radius 2 it is 2. A 0° reversal gives infinity, which the check below skips.
            var tangent = point.TreatmentValue / Math.Tan(interior / 2.0);
            if (!double.IsFinite(tangent) || tangent <= 0)
            {
                output.Add(point);
                continue;
            }
            // When the leg cap applies, the radius is shrunk to fit, e.g. a 90° corner with a
            // shorter edge of 4 caps the tangent and the radius at 1.8.
            tangent = Math.Min(tangent, Math.Min(previousLength, nextLength) * 0.45);
            var radius = tangent * Math.Tan(interior / 2.0);
            var tangentStart = MoveTowards(point, previous, tangent);
            var tangentEnd = MoveTowards(point, next, tangent);
            // Summing the two unit vectors gives the bisector; a straight-through point gives a
            // near-zero sum and is kept sharp.
            var bisectorX = previousDirectionX + nextDirectionX;
            var bisectorZ = previousDirectionZ + nextDirectionZ;
            var bisectorLength = Math.Sqrt(bisectorX * bisectorX + bisectorZ * bisectorZ);
            if (bisectorLength < 0.0001)
            {
                output.Add(point);
                continue;
            }
            bisectorX /= bisectorLength;
            bisectorZ /= bisectorLength;
            // The centre lies r / sin(θ/2) along the bisector, e.g. about 2.828 for radius 2 at
            // 90°.
            var centerDistance = radius / Math.Sin(interior / 2.0);
            var centerX = point.X + bisectorX * centerDistance;
            var centerZ = point.Z + bisectorZ * centerDistance;
            var startAngle = Math.Atan2(tangentStart.Z - centerZ, tangentStart.X - centerX);
            var endAngle = Math.Atan2(tangentEnd.Z - centerZ, tangentEnd.X - centerX);
            // The sweep is wrapped into ±π so the arc takes the short way between the two tangent
            // points.
            var sweep = endAngle - startAngle;
            while (sweep > Math.PI) sweep -= Math.PI * 2;
            while (sweep < -Math.PI) sweep += Math.PI * 2;
            // 21 points from tangentStart to tangentEnd, replacing the corner.
            const int steps = 20;
            for (var step = 0; step <= steps; step++)
            {
                var angle = startAngle + sweep * step / steps;
                output.Add(new ContourPoint(
                    centerX + radius * Math.Cos(angle),
                    centerZ + radius * Math.Sin(angle)));
            }
        }
        return output;
    }

    private static double Distance(ContourPoint first, ContourPoint second) =>
        Math.Sqrt(Math.Pow(second.X - first.X, 2) + Math.Pow(second.Z - first.Z, 2));

    /// <summary>
    /// Returns a point on the line toward the target, stopping at the target when the distance is
    /// larger than the gap; callers skip zero-length gaps first.
    /// </summary>
    private static ContourPoint MoveTowards(ContourPoint from, ContourPoint to, double distance)
    {
        var length = Distance(from, to);
        var factor = Math.Min(1, distance / length);
        return new ContourPoint(from.X + (to.X - from.X) * factor, from.Z + (to.Z - from.Z) * factor);
    }

    private List<ContourPoint> CreateMaterialPolygon()
    {
        // Points are sorted by Z, so the click order is ignored when building the material region.
        // A contour placed from right to left is turned round first, so points with equal Z, as on
        // a shoulder, keep their order along the contour. The polygon is the stock top edge at
        // full diameter, closed back along the contour from Z 0 toward -length.
        var contour = CreateMachinedContour();
        if (contour[0].Z > contour[^1].Z) contour.Reverse();
        var machined = contour.OrderBy(point => point.Z).ToList();
        var polygon = new List<ContourPoint>
        {
            new(_diameter, -_length),
            new(_diameter, 0)
        };
        polygon.AddRange(Enumerable.Reverse(machined.AsEnumerable()));
        return polygon;
    }

    /// <summary>
    /// Even-odd test along a ray in +Z: each edge that crosses the point's X level above the point
    /// flips the result.
    /// </summary>
    private static bool IsInsidePolygon(ContourPoint point, IReadOnlyList<ContourPoint> polygon)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var current = polygon[i];
            var previous = polygon[j];
            // The strict comparison on both ends counts a vertex shared by two edges only once.
            if ((current.X > point.X) != (previous.X > point.X))
            {
                var zAtX = (previous.Z - current.Z) * (point.X - current.X) / (previous.X - current.X) + current.Z;
                if (point.Z < zAtX) inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// Emptying the list only takes effect on screen once Redraw runs.
    /// </summary>
    private void ClearToolpaths()
    {
        _toolpaths.Clear();
    }

    private void DrawingCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Scale and offsets depend on the canvas size, so every resize rebuilds all shapes.
        if (_ready) Redraw();
    }

    private void RefreshPointList(int selectedIndex = -1)
    {
        // A fresh array each time; the display rows keep the same order as _points, so
        // SelectedIndex indexes _points directly.
        PointList.ItemsSource = _points
            .Select((point, index) => $"{index + 1,2}:  X{Format(point.X),8}  Z{Format(point.Z),9}{FormatTreatment(point)}")
            .ToArray();
        // With points left but no index to restore, the edit boxes keep their old text.
        if (selectedIndex >= 0 && selectedIndex < _points.Count)
            PointList.SelectedIndex = selectedIndex;
        else if (_points.Count == 0)
        {
            PointXBox.Clear();
            PointZBox.Clear();
            ApplyPointButton.IsEnabled = false;
            DeletePointButton.IsEnabled = false;
        }
    }

    private void Redraw()
    {
        // All shapes are rebuilt on each call; an invalid stock or a too-small canvas leaves the
        // canvas empty.
        DrawingCanvas.Children.Clear();
        if (!HasValidDrawingArea()) return;
        var view = GetDrawingView();

        // Eleven vertical grid lines split the stock length into tenths.
        for (var i = 0; i <= 10; i++)
        {
            var x = view.Left + (view.Right - view.Left) * i / 10;
            AddLine(x, view.StockTop, x, view.StockBottom, "#E6ECF0");
        }
        // Eleven horizontal lines run from StockTop (i = -5) through the centre to StockBottom (i
        // = 5).
        for (var i = -5; i <= 5; i++)
        {
            var y = view.CenterY + (view.StockBottom - view.CenterY) * i / 5;
            AddLine(view.Left, y, view.Right, y, "#E6ECF0");
        }

        var stock = new Rectangle
        {
            Width = view.Right - view.Left,
            Height = view.StockBottom - view.StockTop,
            Fill = new SolidColorBrush(Color.FromArgb(32, 0, 137, 215)),
            Stroke = new SolidColorBrush(Color.FromRgb(33, 115, 163)),
            StrokeThickness = 1.5
        };
        Canvas.SetLeft(stock, view.Left);
        Canvas.SetTop(stock, view.StockTop);
        DrawingCanvas.Children.Add(stock);
        // Dashed centreline, extended 8 pixels past each stock end.
        AddLine(view.Left - 8, view.CenterY, view.Right + 8, view.CenterY, "#70818D", new DoubleCollection { 6, 4 });
        AddText("Z–", view.Left - 2, view.CenterY + 7, 11);
        AddText("Z0", view.Right - 18, view.CenterY + 7, 11);
        AddText("Ø" + Format(_diameter), view.Left + 8, view.StockTop + 7, 11);
        AddText("L" + Format(_length), (view.Left + view.Right) / 2 - 18, view.StockBottom + 10, 11);
        // Drawn before the contour, so passes lie under the contour and its markers.
        DrawToolpaths();

        if (_points.Count == 0) return;
        var machinedPoints = CreateMachinedContour();
        var polyline = new Polyline
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0, 137, 215)),
            StrokeThickness = 3,
            StrokeLineJoin = PenLineJoin.Round
        };
        var mirrored = new Polyline
        {
            Stroke = new SolidColorBrush(Color.FromArgb(95, 0, 137, 215)),
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 5, 4 }
        };
        foreach (var contour in machinedPoints)
        {
            var point = ContourToCanvas(contour);
            polyline.Points.Add(point);
            // The dashed copy is reflected about the centreline (y' = 2·CenterY - y) to show the
            // lower half of the turned part.
            mirrored.Points.Add(new Point(point.X, 2 * view.CenterY - point.Y));
        }
        foreach (var point in _points)
        {
            // A treated corner no longer lies on the machined contour, so its marker sits on the
            // nearest machined point instead.
            var shapePoint = point.Treatment == EdgeTreatment.Sharp
                ? point
                : machinedPoints.MinBy(candidate => Distance(candidate, point));
            var visual = ContourToCanvas(shapePoint);
            var marker = new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(point.Treatment switch
                {
                    EdgeTreatment.Radius => Color.FromRgb(125, 77, 180),
                    EdgeTreatment.Chamfer => Color.FromRgb(48, 145, 92),
                    _ => Color.FromRgb(0, 137, 215)
                }),
                StrokeThickness = 2,
                ToolTip = point.Treatment switch
                {
                    EdgeTreatment.Radius => $"Radius {Format(point.TreatmentValue)}",
                    EdgeTreatment.Chamfer => $"Fase {Format(point.TreatmentValue)}",
                    _ => "Scharfe Ecke"
                }
            };
            Canvas.SetLeft(marker, visual.X - 4.5);
            Canvas.SetTop(marker, visual.Y - 4.5);
            DrawingCanvas.Children.Add(marker);
        }
        // Both polylines are added after the markers, so they draw on top of them.
        DrawingCanvas.Children.Add(mirrored);

        DrawingCanvas.Children.Add(polyline);
    }

    private void DrawToolpaths()
    {
        foreach (var toolpath in _toolpaths)
        {
            var polyline = new Polyline
            {
                Stroke = new SolidColorBrush(Color.FromRgb(230, 154, 28)),
                StrokeThickness = 1.6,
                StrokeDashArray = new DoubleCollection { 7, 3 },
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            foreach (var point in toolpath)
                polyline.Points.Add(ContourToCanvas(point));
            DrawingCanvas.Children.Add(polyline);
        }
    }

    private bool TryCanvasToContour(Point canvasPoint, out ContourPoint point)
    {
        point = default;
        if (!HasValidDrawingArea()) return false;
        var view = GetDrawingView();
        // Only the upper stock half is accepted, which keeps X between 0 and _diameter and Z
        // between -_length and 0.
        if (canvasPoint.X < view.Left || canvasPoint.X > view.Right ||
            canvasPoint.Y < view.StockTop || canvasPoint.Y > view.CenterY) return false;

        // Z grows to the right and is 0 at the stock's right edge; X is the height above the
        // centreline divided by the scale.
        var z = (canvasPoint.X - view.Right) / view.Scale;
        var x = (view.CenterY - canvasPoint.Y) / view.Scale;
        // Rounded to 0.1 so that clicks land on tidy values.
        point = new ContourPoint(Math.Round(x, 1), Math.Round(z, 1));
        return true;
    }

    /// <summary>
    /// Inverse of TryCanvasToContour without the rounding; the view is rebuilt on each call from
    /// the current canvas size.
    /// </summary>
    private Point ContourToCanvas(ContourPoint point)
    {
        var view = GetDrawingView();
        return new Point(view.Right + point.Z * view.Scale, view.CenterY - point.X * view.Scale);
    }

    /// <summary>
    /// Only the top half of the canvas height is used to fit the stock's upper half; the lower half
    /// mirrors it.
    /// </summary>
    private DrawingView GetDrawingView()
    {
        var width = DrawingCanvas.ActualWidth;
        var height = DrawingCanvas.ActualHeight / 2;
        // The smaller fit wins; e.g. 600 by 400 canvas with stock 100 by 60 gives min(5.18, 2.633)
        // = 2.633.
        var scale = Math.Min((width - MarginLeft - MarginRight) / _length,
            (height - MarginVertical) / _diameter);
        // The stock is anchored to the right margin; any spare width stays on the left.
        var right = width - MarginRight;
        var left = right - _length * scale;
        var centerY = height;
        // The stock spans ±_diameter·scale around the centre, and contour X is measured upward
        // from the centreline.
        var top = centerY - _diameter * scale;
        var bottom = centerY + _diameter * scale;
        return new DrawingView(left, right, centerY, scale, top, bottom);
    }

    /// <summary>
    /// Requires more than 20 pixels of width inside the margins and more than 10 pixels of height
    /// per half, so the scale is positive.
    /// </summary>
    private bool HasValidDrawingArea() =>
        _diameter > 0 && _length > 0 && DrawingCanvas.ActualWidth > 102 && DrawingCanvas.ActualHeight > 104;

    private void AddLine(double x1, double y1, double x2, double y2, string color, DoubleCollection? dash = null)
    {
        DrawingCanvas.Children.Add(new Line
        {
            X1 = x1,
            Y1 = y1,
            X2 = x2,
            Y2 = y2,
            Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
            StrokeThickness = 1,
            StrokeDashArray = dash
        });
    }

    private void AddText(string text, double left, double top, double size)
    {
        var label = new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = new SolidColorBrush(Color.FromRgb(94, 111, 126))
        };
        Canvas.SetLeft(label, left);
        Canvas.SetTop(label, top);
        DrawingCanvas.Children.Add(label);
    }

    /// <summary>
    /// Current culture first, then invariant; with a comma decimal culture both "2,5" and "2.5"
    /// give 2.5, since Float style allows no group separators.
    /// </summary>
    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Same two-culture parse as TryNumber, but zero and negative values fail; value still receives
    /// the parsed number.
    /// </summary>
    private static bool TryPositive(string text, out double value) =>
        (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
         double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) &&
        value > 0;

    /// <summary>
    /// Up to three decimals with trailing zeros dropped, e.g. 2.500 shows as 2.5 with the culture's
    /// decimal sign.
    /// </summary>
    private static string Format(double value) => value.ToString("0.###", CultureInfo.CurrentCulture);

    private static string FormatTreatment(ContourPoint point) => point.Treatment switch
    {
        EdgeTreatment.Radius => $"   R{Format(point.TreatmentValue)}",
        EdgeTreatment.Chamfer => $"   C{Format(point.TreatmentValue)}",
        _ => string.Empty
    };

    /// <summary>
    /// Corner shape applied by CreateMachinedContour at an inner contour point.
    /// </summary>
    private enum EdgeTreatment
    {
        Sharp,
        Radius,
        Chamfer
    }

    /// <summary>
    /// A contour or pass point; X is the distance above the centreline and Z is 0 or less, with Z0
    /// at the right stock face. Treatment and value are only used on points in _points.
    /// </summary>
    private readonly record struct ContourPoint(
        double X,
        double Z,
        EdgeTreatment Treatment = EdgeTreatment.Sharp,
        double TreatmentValue = 0);

    /// <summary>
    /// Canvas mapping: Left and Right are the x positions of Z = -_length and Z = 0, CenterY is the
    /// centreline, and Scale is pixels per unit.
    /// </summary>
    private readonly record struct DrawingView(
        double Left,
        double Right,
        double CenterY,
        double Scale,
        double StockTop,
        double StockBottom);
}
