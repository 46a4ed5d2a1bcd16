/*
 * Draws a whole workout as a bottom-aligned bar chart inside a container at the given position.
 * Each segment takes a width proportional to its share of the workout's total duration. Bar height
 * is target power over twice the user's FTP, capped at the full chart height, and the bar takes
 * the colour of its power zone. Steady segments become one bar, ramps, warmups and cooldowns a
 * staircase of thin bars, intervals a pair of on and off bars per repeat, and free rides a fixed
 * quarter-height bar. A null workout leaves the container empty.
 */
using GTA.UI;
using SoltaRex.Workouts;
using System;
using System.Drawing;

namespace SoltaRex.UI
{
    class WorkoutChart : InteractiveContainerElement
    {
        const byte MIN_PIXELS_PER_BAR = 1;

        public WorkoutChart(PointF position, SizeF size, Workout workout)
        {
            InteractiveContainerElement cont = new InteractiveContainerElement();
            cont.Position = position;
            cont.Size = size;
            cont.Centered = false;

            if (workout != null)
            {
                ContainerElement powerBar;
                float barHeight;

                byte powerZone;
                // This is our scale
                float maxPower = Config.UserFTP * 2;
                float currentWidth = 0.0f;
                float normalizedWidth;

                ushort powerVal;

                float segmentWidth;

                // currentWidth advances only by bars that were added. A segment type that matches
                // none of the branches takes no room, and later segments shift left.
                foreach (var segment in workout.SegmentList)
                {
                    // Example: a 600 s segment in a 3600 s workout on a 200-wide chart is about
                    // 33.3 wide.
                    segmentWidth = (cont.Size.Width * segment.TotalDuration) / workout.TotalDuration;

                    if (segment.Type == WorkoutSegmentType.Steady)
                    {
                        powerVal = segment.StartTargetPower;
                        powerZone = Workout.GetPowerZoneFromPower(powerVal);

                        barHeight = cont.Size.Height * powerVal / maxPower;

                        barHeight = Math.Min(barHeight, cont.Size.Height);

                        // Y is the chart height minus the bar height, so bars stand on the bottom
                        // edge.
                        powerBar = new ContainerElement(
                            new PointF(currentWidth, cont.Size.Height - barHeight),
                            new SizeF(segmentWidth, barHeight),
                            Configuration.ZoneColor[powerZone]);
                        cont.Items.Add(powerBar);

                        currentWidth += powerBar.Size.Width;

                    }
                    else if (segment.Type == WorkoutSegmentType.Ramp ||
                        segment.Type == WorkoutSegmentType.Warmup ||
                        segment.Type == WorkoutSegmentType.Cooldown)
                    {

                        // Makes one slice per whole pixel. A segment narrower than one pixel gets
                        // zero slices and draws nothing.
                        int segmentDivisions = (int)(segmentWidth / MIN_PIXELS_PER_BAR);
                        normalizedWidth = segmentWidth / segmentDivisions;

                        // Power steps linearly from the start power, and the last slice ends one
                        // step below the end power. Example: 33 slices from 100 to 200 W step by
                        // about 3.03 W, so the last slice is drawn at 196 W.
                        float powerDelta = (float)(segment.EndTargetPower - segment.StartTargetPower) / segmentDivisions;

                        for (int i = 0; i < segmentDivisions; i++)
                        {
                            // The ushort cast drops the fractional watts.
                            powerVal = (ushort)(segment.StartTargetPower + (powerDelta * i));

                            powerZone = Workout.GetPowerZoneFromPower(powerVal);

                            barHeight = cont.Size.Height * powerVal / maxPower;

                            barHeight = Math.Min(barHeight, cont.Size.Height);

                            powerBar = new ContainerElement(
                                new PointF(currentWidth, cont.Size.Height - barHeight),
                                new SizeF(normalizedWidth, barHeight),
                                Configuration.ZoneColor[powerZone]);
                            cont.Items.Add(powerBar);

                            currentWidth += powerBar.Size.Width;
                        }
                    }
                    else if (segment.Type == WorkoutSegmentType.Interval)
                    {
                        for (int i = 0; i < segment.Repeats; i++)
                        {
                            // First segment
                            powerVal = segment.StartTargetPower;
                            powerZone = Workout.GetPowerZoneFromPower(powerVal);

                            barHeight = cont.Size.Height * powerVal / maxPower;

                            barHeight = Math.Min(barHeight, cont.Size.Height);


                            // Width is recomputed for each phase from DurationValue and
                            // SecondaryDurationValue, replacing the whole-segment width computed
                            // above.
                            segmentWidth = (cont.Size.Width * segment.DurationValue) / workout.TotalDuration;
                            powerBar = new ContainerElement(
                                new PointF(currentWidth, cont.Size.Height - barHeight),
                                new SizeF(segmentWidth, barHeight),
                                Configuration.ZoneColor[powerZone]);
                            cont.Items.Add(powerBar);
                            currentWidth += powerBar.Size.Width;

                            // Second segment
                            powerVal = segment.EndTargetPower;
                            powerZone = Workout.GetPowerZoneFromPower(powerVal);

                            barHeight = cont.Size.Height * powerVal / maxPower;
                            barHeight = Math.Min(barHeight, cont.Size.Height);

                            segmentWidth = (cont.Size.Width * segment.SecondaryDurationValue) / workout.TotalDuration;
                            powerBar = new ContainerElement(
                                new PointF(currentWidth, cont.Size.Height - barHeight),
                                new SizeF(segmentWidth, barHeight),
                                Configuration.ZoneColor[powerZone]);
                            cont.Items.Add(powerBar);
                            currentWidth += powerBar.Size.Width;

                        }

                    }
                    else if (segment.Type == WorkoutSegmentType.FreeRide)
                    {
                        // Free rides carry no target power here, so they use the zone 0 colour and
                        // a fixed height.
                        powerZone = 0;

                        barHeight = cont.Size.Height * 0.25f;

                        powerBar = new ContainerElement(
                            new PointF(currentWidth, cont.Size.Height - barHeight),
                            new SizeF(segmentWidth, barHeight),
                            Configuration.ZoneColor[powerZone]);
                        cont.Items.Add(powerBar);

                        currentWidth += powerBar.Size.Width;

                    }
                }
            }

            Items.Add(cont);

        }

    }
}
