/*
 * Checks firing-cycle arithmetic over a 720-degree cycle, with places spaced 720 divided by the
 * cylinder count apart (180 for four, 120 for six). It covers rotating a firing order to a
 * starting chamber and giving each written place its firing angle, building one cylinder's stroke
 * spans and clipping them to a window, packing stroke bars into rows so bars in a row never
 * overlap, choosing the degree window for a column, and measuring marker angles into strokes.
 */
using ScopemateShared.Models;
using Xunit;

namespace ScopemateShared.Tests;

public sealed class FiringMathTests
{
    /// <summary>
    /// Reduces events to (start, end, stroke) tuples so a whole sequence compares in one
    /// Assert.Equal.
    /// </summary>
    private static (double, double, EngineStroke)[] Spans(IEnumerable<CombustionEvent> events) =>
        events.Select(e => (e.GetStart(), e.GetEnd(), e.GetStroke())).ToArray();

    [Fact]
    public void FourCylinder1342_StartingChamberFiresFirstAndOffsetsKeepTheOrdersAngles()
    {
        int[] order = { 1, 3, 4, 2 };
        Assert.Equal(new[] { 1, 3, 4, 2 }, FiringOrderSolver.Solve(order, 1));
        // Starting at chamber 4 rotates the order to begin at its position, giving 4-2-1-3.
        Assert.Equal(new[] { 4, 2, 1, 3 }, FiringOrderSolver.Solve(order, 4));
        Assert.Equal(new[] { 0, 180, 360, 540 }, FiringOrderSolver.GetCylinderOffsets(order, 1));
        // Offsets stay in written order: cylinder 1 (place 0) now fires at 360 because chamber 4,
        // two places later, sits at 0.
        Assert.Equal(new[] { 360, 540, 0, 180 }, FiringOrderSolver.GetCylinderOffsets(order, 4));
        // A chamber that is not in the order leaves the order as written.
        Assert.Equal(order, FiringOrderSolver.Solve(order, 9));
    }

    [Fact]
    public void SixCylinder_SecondPlaceFiresAt120AndItsCompressionWrapsAcross720()
    {
        int[] order = { 1, 5, 3, 6, 2, 4 };
        Assert.Equal(new[] { 6, 2, 4, 1, 5, 3 }, FiringOrderSolver.Solve(order, 6));
        // Chamber 6 is at written place 3, so it gets 0 and each later place adds 120, wrapping so
        // place 0 lands at 360.
        Assert.Equal(new[] { 360, 480, 600, 0, 120, 240 }, FiringOrderSolver.GetCylinderOffsets(order, 6));

        // Place 1 fires at 120: power 120–300, exhaust 300–480, intake 480–660, and compression
        // from 660 wraps, showing as 0–120 and 660–720.
        var events = CylinderRepository.GetEventsForCylinder(6, FiringMath.GetDisplayFiringOrder(6, 1));
        Assert.Equal(new[]
        {
            (0.0, 120.0, EngineStroke.Compression), (120.0, 300.0, EngineStroke.Power), (300.0, 480.0, EngineStroke.Exhaust),
            (480.0, 660.0, EngineStroke.Intake), (660.0, 720.0, EngineStroke.Compression)
        }, Spans(events));
        // A window ending at 720 cuts the intake and keeps the wrapped compression's tail.
        Assert.Equal(new[] { (630.0, 660.0, EngineStroke.Intake), (660.0, 720.0, EngineStroke.Compression) },
            Spans(FiringMath.GetVisibleEvents(events, 630, 720)));
    }

    [Fact]
    public void StrokeRows_PackFourCylindersOnOneRowAndSixOnTwo()
    {
        var four = StrokeLayout.GetStrokeRows(4, EngineStroke.Power);
        // With 180 degrees between places, each 180-degree power bar ends where the next begins,
        // so all four fit in one row.
        Assert.Single(four);
        Assert.Equal(new[] { (0.0, 180.0, 0), (180.0, 360.0, 1), (360.0, 540.0, 2), (540.0, 720.0, 3) },
            four[0].Select(s => (s.GetLowerLimit(), s.GetUpperLimit(), s.GetCylinderIndex())));

        var six = StrokeLayout.GetStrokeRows(6, EngineStroke.Power);
        // Six places are 120 apart but bars are 180 wide, so neighbours overlap; even places go to
        // row 0 and odd places to row 1.
        Assert.Equal(2, six.Count);
        Assert.Equal(new[] { 0, 2, 4 }, six[0].Select(s => s.GetCylinderIndex()));
        Assert.Equal(1, StrokeLayout.GetRowIndex(6, 3));
        // Place 5 fires at 600, so its bar runs past 720 and is split.
        Assert.Equal(new[] { (0.0, 60.0), (120.0, 300.0), (360.0, 540.0), (600.0, 720.0) },
            six[1].Select(s => (s.GetLowerLimit(), s.GetUpperLimit())).OrderBy(p => p.Item1));

        // Clipping to 100–400 drops 0–60, keeps 120–300 whole and cuts 360–540 down to 400.
        var clipped = FiringMath.ClipSegments(six[1], 100, 400);
        Assert.Equal(new[] { (120.0, 300.0), (360.0, 400.0) }, clipped.Select(s => (s.GetLowerLimit(), s.GetUpperLimit())));
    }

    [Fact]
    public void StrokeRows_NeverOverlapWithinARowForAnyCount()
    {
        // For every count from 1 to 12, each row sorted by start must have no bar beginning before
        // the previous one ends.
        for (int count = 1; count <= 12; count++)
        {
            foreach (var row in StrokeLayout.GetStrokeRows(count, EngineStroke.Intake))
            {
                var sorted = row.OrderBy(s => s.GetLowerLimit()).ToList();
                for (int i = 1; i < sorted.Count; i++)
                {
                    Assert.True(sorted[i].GetLowerLimit() >= sorted[i - 1].GetUpperLimit(), $"{count} cylinders overlap");
                }
            }
        }
    }

    [Fact]
    public void Window_SelectedColumnWinsOverTheRange()
    {
        // Column 1 of 4 covers 180–360 and overrides the range; a column of −1 falls back to the
        // range, and with no range either to the whole 0–720.
        Assert.Equal((180, 360), FiringMath.GetWindow(1, 4, new ChartRange(100, 200)));
        Assert.Equal((100, 200), FiringMath.GetWindow(-1, 4, new ChartRange(100, 200)));
        Assert.Equal((0, 720), FiringMath.GetSelectionWindow(-1, 4, null));
        // Seven columns do not divide 720 evenly; the last one still ends at 720.
        Assert.Equal((617, 720), FiringMath.GetSelectionWindow(6, 7, null));
    }

    [Fact]
    public void Markers_AreMeasuredIntoEachStrokeAndWrapAt720()
    {
        // Place 1 of 4 fires at 180: power 180, exhaust 360, intake 540, compression 0.
        Assert.Equal((580.0, 10.0, 190.0, 420.0), FiringMath.GetStrokeAngles(4, 1, 40, 10, 10, 60));
        // Adding the offsets to each stroke's start gives intake 540 + 40 = 580, compression 0 +
        // 10, power 180 + 10 and exhaust 360 + 60 = 420; GetMarkerAngles takes and returns the
        // same four values in another order.
        Assert.Equal((190.0, 580.0, 420.0, 10.0), FiringMath.GetMarkerAngles(4, 1, 10, 40, 60, 10));
        // Place 0's intake starts at 360; 360 + 900 = 1260, which wraps to 1260 − 720 = 540.
        Assert.Equal(540.0, FiringMath.GetStrokeAngles(4, 0, 900, 10, 10, 10).intake);
    }

    [Fact]
    public void OneCylinder_FillsTheWholeCycleInOneRowAndOneColumn()
    {
        // With one cylinder the single place covers the whole cycle: offset 0, one column spanning
        // 0–720, each stroke a quarter of it, and one row holding one bar.
        Assert.Equal(new[] { 1 }, FiringOrderSolver.Solve(new[] { 1 }, 1));
        Assert.Equal(new[] { 0 }, FiringOrderSolver.GetCylinderOffsets(new[] { 1 }, 1));
        Assert.Equal(new[] { 1 }, FiringMath.GetCylinderNumbers(1));
        Assert.Equal((0, 720), FiringMath.GetWindow(0, 1, null));
        Assert.Equal(new[]
        {
            (0.0, 180.0, EngineStroke.Power), (180.0, 360.0, EngineStroke.Exhaust),
            (360.0, 540.0, EngineStroke.Intake), (540.0, 720.0, EngineStroke.Compression)
        }, Spans(CylinderRepository.GetEventsForCylinder(1, FiringMath.GetDisplayFiringOrder(1, 0))));
        Assert.Single(Assert.Single(StrokeLayout.GetStrokeRows(1, EngineStroke.Power)));
    }
}
