/*
 * Draws per-cell battery voltages as stacked columns on a WinForms chart hosted in a WPF user
 * control, with a text box above each column showing the voltage. The constructor creates sixteen
 * text annotations, and SetupChartProperties styles the chart and adds those annotations in index
 * order. UpdateCellView rebuilds both series from a voltage buffer, splitting each balancing
 * cell's column at the balance target. SetMinMax changes the Y range. After every paint,
 * Chart_PostPaint turns each column's top into a Y value for its text box and keeps it inside the
 * plot, so the labels follow the bars whatever the range or control size.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Controls;
using System.Windows;

namespace CellViewComponent
{
    /// <summary>
    /// Interaction logic for CellViewControl.xaml
    /// </summary>
    public partial class CellView : UserControl
    {
        /// <summary>
        /// One text box per possible cell, sixteen in all; entry i belongs to cell i+1 and is also
        /// the i-th annotation in the chart.
        /// </summary>
        List<RectangleAnnotation> cellVoltageTexts;
        /// <summary>
        /// Static, so the last range stored by SetMinMax is shared by every CellView instance; both
        /// values start at zero.
        /// </summary>
        static double oldMinChartValue = 0;
        static double oldmaxChartValue = 0;
        /// <summary>
        /// Pixel positions recomputed on every paint by Chart_PostPaint and used only there.
        /// </summary>
        double voltagePixelPosition;
        double minPixelPosition;
        double maxPixelPosition;
        public CellView()
        {
            // Must run first, since it creates chartBatVoltage, which the rest of the constructor
            // configures.
            InitializeComponent();

            // The list must be filled before SetupChartProperties, which styles all sixteen
            // entries by index and adds them to the chart.
            cellVoltageTexts = new List<RectangleAnnotation>
                {
                new RectangleAnnotation(),new RectangleAnnotation(),new RectangleAnnotation(),new RectangleAnnotation(),
                new RectangleAnnotation(),new RectangleAnnotation(),new RectangleAnnotation(),new RectangleAnnotation(),
                new RectangleAnnotation(),new RectangleAnnotation(),new RectangleAnnotation(),new RectangleAnnotation(),
                new RectangleAnnotation(),new RectangleAnnotation(),new RectangleAnnotation(),new RectangleAnnotation()
                 };

            SetupChartProperties();
        }

        /// <summary>
        /// Expects the chart to already hold the area "chartArea1" and the series "voltagesNoBal"
        /// and "voltagesBal", which are reached by name here and in the other methods.
        /// </summary>
        void SetupChartProperties()
        {
            /* Chart area properties */
            // posx,posy,width,height (in percentages)
            chartBatVoltage.ChartAreas["chartArea1"].Position = new ElementPosition(-0.8f, 3f, 99.4f, 99f);

            // Hooks up the label placement that runs after each repaint; the text boxes get their
            // Y value only there.
            chartBatVoltage.PostPaint += Chart_PostPaint;

            chartBatVoltage.BorderlineColor = System.Drawing.Color.Black;
            // A unit interval, together with Minimum 0.5 and the Maximum of cellCount + 0.5 set by
            // UpdateCellView, gives each column at x = 1..n its own unit-wide slot.
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.Interval = 1;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.IntervalOffset = 0.5;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.IntervalOffsetType = DateTimeIntervalType.Number;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.IntervalType = DateTimeIntervalType.Number;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.LabelStyle.IsEndLabelVisible = false;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.MajorGrid.Enabled = true;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.MajorGrid.IntervalType = DateTimeIntervalType.Auto;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.MajorGrid.LineColor = System.Drawing.Color.DarkGray;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Solid;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.MajorTickMark.LineColor = System.Drawing.Color.White;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.LabelStyle.Format = "";
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.Minimum = 0.5;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.IsMarginVisible = false;

            // Labels and major grid every 0.2 V and minor grid every 0.1 V, over a starting range
            // of 0 to 5 V that SetMinMax replaces later.
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.Interval = 0.2;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.IntervalOffsetType = DateTimeIntervalType.Number;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.IntervalType = DateTimeIntervalType.Number;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.LabelStyle.Format = "{0.0} V";
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.LabelStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MajorGrid.Interval = 0.2;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MajorGrid.LineColor = System.Drawing.Color.DarkGray;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Solid;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MajorTickMark.LineColor = System.Drawing.Color.White;

            chartBatVoltage.ChartAreas["chartArea1"].AxisY.Maximum = 5;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.Minimum = 0;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.IsMarginVisible = false;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MinorGrid.Enabled = true;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MinorGrid.Interval = 0.1;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MinorGrid.LineColor = System.Drawing.Color.LightGray;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MinorGrid.LineDashStyle = ChartDashStyle.Solid;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MinorTickMark.LineColor = System.Drawing.Color.White;
            chartBatVoltage.ChartAreas["chartArea1"].BorderWidth = 1;
            chartBatVoltage.ChartAreas["chartArea1"].BorderColor = System.Drawing.Color.Black;
            chartBatVoltage.ChartAreas["chartArea1"].BorderDashStyle = ChartDashStyle.Solid;

            /* Series Properties - voltages no balance */
            chartBatVoltage.Series["voltagesNoBal"].ChartArea = "chartArea1";
            chartBatVoltage.Series["voltagesNoBal"].Color = System.Drawing.Color.FromArgb(((int)(((byte)(145)))), ((int)(((byte)(165)))), ((int)(((byte)(215)))));
            // EmptyPointValue=Zero draws empty points at zero height; the balance series gets the
            // same custom properties so the two stack alike.
            chartBatVoltage.Series["voltagesNoBal"].CustomProperties = "DrawSideBySide=False, EmptyPointValue=Zero, LabelStyle=Top";
            chartBatVoltage.Series["voltagesNoBal"].EmptyPointStyle.Color = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(128)))));
            chartBatVoltage.Series["voltagesNoBal"].Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartBatVoltage.Series["voltagesNoBal"].IsVisibleInLegend = false;
            chartBatVoltage.Series["voltagesNoBal"].MarkerBorderWidth = 3;
            chartBatVoltage.Series["voltagesNoBal"].SmartLabelStyle.MaxMovingDistance = 15;
            // Both series are StackedColumn on the same x values, so the balance segment is drawn
            // on top of this one and the column top equals the cell voltage.
            chartBatVoltage.Series["voltagesNoBal"].ChartType = SeriesChartType.StackedColumn;
            chartBatVoltage.Series["voltagesNoBal"].Color = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(0)))), ((int)(((byte)(105)))), ((int)(((byte)(191)))));
            chartBatVoltage.Series["voltagesNoBal"].BorderWidth = 1;
            chartBatVoltage.Series["voltagesNoBal"].BorderColor = System.Drawing.Color.Black;
            chartBatVoltage.Series["voltagesNoBal"].BorderDashStyle = ChartDashStyle.Solid;

            /* Series Properties - voltages balance */
            chartBatVoltage.Series["voltagesBal"].ChartArea = "chartArea1";
            chartBatVoltage.Series["voltagesBal"].Color = System.Drawing.Color.FromArgb(((int)(((byte)(145)))), ((int)(((byte)(165)))), ((int)(((byte)(215)))));
            chartBatVoltage.Series["voltagesBal"].CustomProperties = "DrawSideBySide=False, EmptyPointValue=Zero, LabelStyle=Top";
            chartBatVoltage.Series["voltagesBal"].EmptyPointStyle.Color = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(128)))));
            chartBatVoltage.Series["voltagesBal"].Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartBatVoltage.Series["voltagesBal"].IsVisibleInLegend = false;
            chartBatVoltage.Series["voltagesBal"].Label = "";
            chartBatVoltage.Series["voltagesBal"].IsValueShownAsLabel = false;
            chartBatVoltage.Series["voltagesBal"].MarkerBorderWidth = 3;
            chartBatVoltage.Series["voltagesBal"].SmartLabelStyle.MaxMovingDistance = 15;
            chartBatVoltage.Series["voltagesBal"].ChartType = SeriesChartType.StackedColumn;
            chartBatVoltage.Series["voltagesBal"].Color = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(245)))), ((int)(((byte)(127)))), ((int)(((byte)(17)))));
            chartBatVoltage.Series["voltagesBal"].BorderWidth = 1;
            chartBatVoltage.Series["voltagesBal"].BorderColor = System.Drawing.Color.Black;
            chartBatVoltage.Series["voltagesBal"].BorderDashStyle = ChartDashStyle.Solid;

            chartBatVoltage.AntiAliasing = AntiAliasingStyles.All;
            chartBatVoltage.TextAntiAliasingQuality = TextAntiAliasingQuality.High;

            // Fixed at sixteen, matching the list built in the constructor.
            for (Int16 i = 0; i < 16; i++)
            {
                /* initialize annotations(text boxes) */
                cellVoltageTexts[i].AllowMoving = false;
                cellVoltageTexts[i].Name = "cellVoltageText" + (i + 1).ToString();
                cellVoltageTexts[i].Alignment = System.Drawing.ContentAlignment.BottomCenter;
                cellVoltageTexts[i].Text = "";
                cellVoltageTexts[i].ForeColor = System.Drawing.Color.Black;
                // White with alpha 150 of 255, so grid lines show faintly through the text box.
                cellVoltageTexts[i].BackColor = System.Drawing.Color.FromArgb(150, System.Drawing.Color.White);
                cellVoltageTexts[i].LineDashStyle = ChartDashStyle.NotSet;
                cellVoltageTexts[i].SendToBack();
                cellVoltageTexts[i].Font = new System.Drawing.Font("Arial", 8.0f);
                cellVoltageTexts[i].SmartLabelStyle.IsOverlappedHidden = false;
                // Added in index order, which lets the other methods reach the same box through
                // Annotations[i].
                chartBatVoltage.Annotations.Add(cellVoltageTexts[i]);
            }
        }

        /// <summary>
        /// Draws one stacked bar per cell from cellBuffer, which must hold at least cellCount
        /// values. Bit i of balancingFlags marks cell i+1 as balancing, so the 16-bit mask covers
        /// the 16-cell maximum. A count outside 4..16 leaves both series and the labels empty and
        /// still returns true.
        /// </summary>
        public bool UpdateCellView(ref float[] cellBuffer, UInt16 cellCount, UInt16 balancingFlags, float balanceToVoltage)
        {
            double voltage = 0;
            double newBalanceVoltage = 0;
            // Smallest height given to a balance segment: one fiftieth of the Y range. That is 0.1
            // V for the starting 0 to 5 V range, and 0.076 V after a 1 to 4.8 V range.
            double lowestBalanceVoltage = (chartBatVoltage.ChartAreas["chartArea1"].AxisY.Maximum - chartBatVoltage.ChartAreas["chartArea1"].AxisY.Minimum) / 50;

            // Both series are emptied first, so after this call they hold exactly cellCount
            // points, or none.
            chartBatVoltage.Series["voltagesNoBal"].Points.Clear();
            chartBatVoltage.Series["voltagesBal"].Points.Clear();

            if ((cellCount <= 16) && (cellCount >= 4))
            {
                UInt16 i;
                for (i = 0; i < cellCount; i++)
                {
                    voltage = cellBuffer[i];

                    // Example: balancingFlags 0x0005 gives 1 for i = 0 and i = 2, so cells 1 and 3
                    // are balancing.
                    if (((balancingFlags >> i) & 1) == 1)  /* balancing is enabled for cell */
                    {
                        float cellBalanceToVoltage = balanceToVoltage;
                        // Height of the upper segment, from the target up to the cell voltage; a
                        // cell at or below the target gives zero or less, which the check below
                        // catches.
                        newBalanceVoltage = voltage - cellBalanceToVoltage;
                        // A segment too thin to see is raised to the minimum and this cell's lower
                        // segment is shortened to keep the total; the target stays the same for
                        // the next cells. Example: 3.90 V cell, target 3.85 V, 0.1 V minimum gives
                        // 3.80 + 0.10.
                        if (newBalanceVoltage < lowestBalanceVoltage)
                        {
                            newBalanceVoltage = (float)lowestBalanceVoltage;
                            cellBalanceToVoltage = (float)(voltage - newBalanceVoltage);
                        }

                        // The lower segment ends at the target and the upper one adds the rest, so
                        // the stacked column still reaches the measured voltage.
                        chartBatVoltage.Series["voltagesNoBal"].Points.AddXY((double)(i + 1), (double)(cellBalanceToVoltage));
                        chartBatVoltage.Series["voltagesBal"].Points.AddXY((double)(i + 1), (newBalanceVoltage));

                        // Points[i] is the point just added, since both series were cleared at the
                        // start and gain one point per pass.
                        chartBatVoltage.Annotations[i].AnchorDataPoint = chartBatVoltage.Series["voltagesBal"].Points[i];

                        /* balancing text placement */
                        cellVoltageTexts[i].Text = voltage.ToString("N3");
                        // Puts the box's left edge half its width left of the column centre at x =
                        // i + 1, which centres it on the column.
                        chartBatVoltage.Annotations[i].X = (i + 1) - chartBatVoltage.Annotations[i].Width / 2;
                    }
                    else  /* no balancing for this cell */
                    {
                        chartBatVoltage.Series["voltagesNoBal"].Points.AddXY((double)(i + 1), (voltage));
                        // A zero point keeps one point per x in both series, which Chart_PostPaint
                        // needs when it adds Points[i] of the two to find the column top.
                        chartBatVoltage.Series["voltagesBal"].Points.AddXY((double)(i + 1), 0d);

                        chartBatVoltage.Annotations[i].AnchorDataPoint = chartBatVoltage.Series["voltagesNoBal"].Points[i];

                        cellVoltageTexts[i].Text = voltage.ToString("N3");
                        chartBatVoltage.Annotations[i].X = (i + 1) - chartBatVoltage.Annotations[i].Width / 2;
                    }
                }
                // After the loop i equals cellCount, so 8 cells give an X range of 0.5 to 8.5 with
                // no empty slot on the right.
                chartBatVoltage.ChartAreas["chartArea1"].AxisX.Maximum = 0.5 + i;
            }
            else
            {
                Clear();
            }
            return (true);
        }

        /// <summary>
        /// Empties both series and blanks all sixteen texts; the annotations stay in the chart and
        /// the Y range is left unchanged.
        /// </summary>
        public bool Clear()
        {
            chartBatVoltage.Series["voltagesNoBal"].Points.Clear();
            chartBatVoltage.Series["voltagesBal"].Points.Clear();

            for (Int16 i = 0; i < 16; i++)
                cellVoltageTexts[i].Text = "";

            return (true);
        }

        /// <summary>
        /// Sets the Y range of the plot. A pair that differs from the stored one has its minimum
        /// raised to at least 1 and its maximum capped near 4.8 before use. The pair applied is
        /// then stored for the next comparison.
        /// </summary>
        public bool SetMinMax(double min, double max)
        {
            /* Setting min and max value boundaries */
            if ((oldMinChartValue != min) || (oldmaxChartValue != max))
            {
                if (min < 1)
                    min = 1;

                if (max > 4.8)
                    max = 4.800000190734863;
            }

            if (chartBatVoltage.Series["voltagesNoBal"].Points.Count > 0)
            {
                Double yMinWithBalance = chartBatVoltage.Series["voltagesNoBal"].Points.FindMinByValue().YValues[0];
                Double yMinWithoutBalance = chartBatVoltage.Series["voltagesBal"].Points.FindMinByValue().YValues[0];
                chartBatVoltage.ChartAreas["chartArea1"].AxisY.Minimum = min;
                chartBatVoltage.ChartAreas["chartArea1"].AxisY.Maximum = max;
            }
            else
            {
                chartBatVoltage.ChartAreas["chartArea1"].AxisY.Minimum = min;
                chartBatVoltage.ChartAreas["chartArea1"].AxisY.Maximum = max;
            }

            // Stored after limiting, in static fields, so a call from any instance is compared
            // against this pair.
            oldMinChartValue = min;
            oldmaxChartValue = max;

            return (true);
        }

        /// <summary>
        /// Runs after each chart paint. For each drawn column it converts the column top to pixels,
        /// moves 20 pixels up and limits that to the plot, then converts back to a Y value for that
        /// cell's text box.
        /// </summary>
        private void Chart_PostPaint(object sender, ChartPaintEventArgs e)
        {
            /** This method will scale text boxes having balance voltage figures */
            Chart stackChart = sender as Chart;
            Axis yAxis = chartBatVoltage.ChartAreas["chartArea1"].AxisY;
            double currentVoltageValue;
            double updatedVoltageValue;
            UInt16 i = 0;

            // Any exception inside is caught and dropped, so a failed placement leaves the boxes
            // where the previous paint put them.
            try
            {
                // Pixel Y grows downward, so the axis maximum maps to a smaller pixel value than
                // the minimum.
                minPixelPosition = (yAxis.ValueToPixelPosition(yAxis.Minimum));
                maxPixelPosition = (yAxis.ValueToPixelPosition(yAxis.Maximum));

                /* don't display any text boxes on top of the chart limit */
                if (maxPixelPosition > 10)
                    maxPixelPosition = maxPixelPosition - 10;

                if (stackChart.Series["voltagesBal"].Points.Count > 0)
                {
                    // When this loop ends, i equals the point count, and the loop after it blanks
                    // the texts of the remaining cells up to sixteen.
                    for (i = 0; i < stackChart.Series["voltagesBal"].Points.Count; i++)
                    {
                        if (stackChart.Annotations.Count > i)
                        {
                            // The sum of the two segments, which is the measured cell voltage for
                            // both balancing and non-balancing cells.
                            currentVoltageValue = stackChart.Series["voltagesBal"].Points[i].YValues[0] + stackChart.Series["voltagesNoBal"].Points[i].YValues[0];
                            voltagePixelPosition = yAxis.ValueToPixelPosition(currentVoltageValue);

                            /* don't display any text boxes on top of bar value graph - move up 20 pixels */
                            voltagePixelPosition = voltagePixelPosition - 20;

                            // Example: with maxPixelPosition 10, a column top at pixel 25 gives 5,
                            // which is pinned to 10. A box that would fall lower than 20 pixels
                            // above the axis minimum is pinned there instead.
                            if (voltagePixelPosition < maxPixelPosition)
                                voltagePixelPosition = maxPixelPosition;
                            else
                            if (voltagePixelPosition > (minPixelPosition - 20))
                                voltagePixelPosition = (minPixelPosition - 20);

                            // Annotation Y is in axis units, so the pixel result is turned back
                            // into a value.
                            updatedVoltageValue = yAxis.PixelPositionToValue(voltagePixelPosition);
                            stackChart.Annotations[i].Y = updatedVoltageValue;
                        }
                    }

                    /* clear the text left as chart moved on screen */
                    for (; i < 16; i++)
                        cellVoltageTexts[i].Text = "";
                }
                else
                {
                    // With no points, every annotation is parked 20 pixels above the axis minimum.
                    for (i = 0; i < stackChart.Annotations.Count; i++)
                        stackChart.Annotations[i].Y = yAxis.PixelPositionToValue(minPixelPosition - 20);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the WPF control's new size to the hosted chart, truncated to whole pixels, so the
        /// chart fills the control.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            chartBatVoltage.Width = (int)e.NewSize.Width;
            chartBatVoltage.Height = (int)e.NewSize.Height;
        }
    }
}
