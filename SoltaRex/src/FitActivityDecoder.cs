/*
 * Reads the record messages of a FIT activity file into a list of points holding latitude,
 * longitude, cumulative distance and altitude, then draws two PNG images from them: the track on
 * top of a base map and a filled elevation profile. LoadFile drives the FIT SDK decoder, whose
 * broadcaster calls OnRecordMessage once per record. That handler appends a point and updates the
 * climb, descent, distance and maximum-elevation totals. GenerateImages must follow a successful
 * LoadFile: it does nothing while Ready is false, and it scales the profile by the totals gathered
 * during loading.
 */
using GTA.Math;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;

namespace SoltaRex
{
    public class FitActivityDecoder
    {
        /// <summary>
        /// The profile image is this many pixels wide and high; each point's x spans the full width
        /// by distance fraction and its y the full height by elevation fraction.
        /// </summary>
        const int PROFILE_IMAGE_WIDTH = 400;
        const int PROFILE_IMAGE_HEIGHT = 100;
        /// <summary>
        /// Starting floor for MaxHeight, so the profile's vertical scale never drops below 100: a
        /// ride topping out at 60 m fills 60 % of the image height.
        /// </summary>
        const uint DEFAULT_MAX_PROFILE_HEIGHT = 100;

        /// <summary>
        /// Meters from the reference point are multiplied by this to get base-map pixels, so 1000 m
        /// becomes 81 px.
        /// </summary>
        const float MAP_SCALE_FACTOR = 0.081f;

        /// <summary>
        /// One decoded record. Lat and Long are degrees converted from FIT semicircles, Distance is
        /// the record's cumulative distance and Elevation its altitude, and both of the last two
        /// are 0 when the record lacks them.
        /// </summary>
        private class GeoPoint
        {
            public float Lat;
            public float Long;
            public float Elevation;
            public float Distance;

            public GeoPoint(float lat, float lon, float dist, float elev)
            {
                Lat = lat;
                Long = lon;
                Elevation = elev;
                Distance = dist;
            }
        }
        /// <summary>
        /// Static, so all instances share one list, and each constructor call replaces it with an
        /// empty one; LoadFile only appends, so a second load on the same instance adds to the
        /// first track.
        /// </summary>
        static List<GeoPoint> geoPointList;
        /// <summary>
        /// Vertical scale of the profile: the larger of DEFAULT_MAX_PROFILE_HEIGHT and the highest
        /// altitude read.
        /// </summary>
        float MaxHeight;

        public float TotalDistance { get; private set; }
        public float TotalElevationUp { get; private set; }
        public float TotalElevationDown { get; private set; }
        public float MaxElevation { get; private set; }

        /// <summary>
        /// Pixel on the base map where the reference GPS point is drawn; each track point is offset
        /// from here.
        /// </summary>
        private System.Drawing.Point mapCenter = new System.Drawing.Point(322, 605);

        private bool fitReadingSuccess;
        public bool Ready => fitReadingSuccess;

        public FitActivityDecoder()
        {
            geoPointList = new List<GeoPoint>();
            MaxHeight = DEFAULT_MAX_PROFILE_HEIGHT;
            MaxElevation = 0;
            TotalDistance = 0;
            TotalElevationUp = 0;
            TotalElevationDown = 0;
        }

        public void LoadFile(string fileName)
        {
            // Cleared first so that a rejected file or a failed read leaves Ready false.
            fitReadingSuccess = false;
            try
            {
                using (System.IO.FileStream fitSource = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    Dynastream.Fit.Decode decoder = new Dynastream.Fit.Decode();
                    Dynastream.Fit.MesgBroadcaster mesgBroadcaster = new Dynastream.Fit.MesgBroadcaster();

                    // Connect the Broadcaster to our event (connect to everything)
                    decoder.MesgEvent += new Dynastream.Fit.MesgEventHandler(mesgBroadcaster.OnMesg);
                    decoder.MesgDefinitionEvent += new Dynastream.Fit.MesgDefinitionEventHandler(mesgBroadcaster.OnMesgDefinition);

                    // Subscribe to Record messages in the Dynastream Broadcaster.
                    mesgBroadcaster.RecordMesgEvent += new Dynastream.Fit.MesgEventHandler(OnRecordMessage);

                    // Read runs, and OnRecordMessage fires, only when the stream is recognized as
                    // FIT and passes its integrity check; otherwise the file is skipped without a
                    // log entry and Ready stays false.
                    if (decoder.IsFIT(fitSource) && decoder.CheckIntegrity(fitSource))
                    {
                        decoder.Read(fitSource);
                        fitReadingSuccess = true;
                    }

                    fitSource.Close();

                    // Remove our handler.
                    mesgBroadcaster.RecordMesgEvent -= new Dynastream.Fit.MesgEventHandler(OnRecordMessage);

                    // Disconnect the Broadcaster to our event
                    decoder.MesgEvent -= new Dynastream.Fit.MesgEventHandler(mesgBroadcaster.OnMesg);
                    decoder.MesgDefinitionEvent -= new Dynastream.Fit.MesgDefinitionEventHandler(mesgBroadcaster.OnMesgDefinition);
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the record handler during Read also end up here; they are
                // logged and not rethrown.
                Log.Error($"Unable to decode {fileName}, {ex.Message}");
            }
        }

        private void OnRecordMessage(object sender, Dynastream.Fit.MesgEventArgs e)
        {
            float dist, elev;

            Dynastream.Fit.RecordMesg myRecord = (Dynastream.Fit.RecordMesg)e.mesg;
            // A record without distance or altitude counts as 0 for that field.
            dist = (myRecord.GetDistance() == null) ? 0 : ((float)myRecord.GetDistance());
            elev = (myRecord.GetAltitude() == null) ? 0 : ((float)myRecord.GetAltitude());
            GeoPoint gp = new GeoPoint(
                Utils.SemicirclesToDeg(myRecord.GetPositionLat()),
                Utils.SemicirclesToDeg(myRecord.GetPositionLong()),
                dist,
                elev);
            // The first point has no predecessor, so it adds nothing to climb or descent. After
            // that, each altitude change goes to one total: 100 m to 103 m adds 3 to
            // TotalElevationUp, and 103 m to 98 m adds 5 to TotalElevationDown.
            if (geoPointList.Count != 0)
            {
                GeoPoint gpLast = geoPointList.Last();
                float delta = 0.0f;

                delta = elev - gpLast.Elevation;
                if (delta > 0)
                    TotalElevationUp += delta;
                else
                    TotalElevationDown -= delta;
            }

            geoPointList.Add(gp);
            // Overwritten rather than summed, so the total is the distance of the last record
            // read.
            TotalDistance = dist;

            // MaxHeight starts at 100 and MaxElevation at 0, so the two differ only while every
            // altitude stays below 100.
            if (elev > MaxHeight)
                MaxHeight = elev;
            if (elev > MaxElevation)
                MaxElevation = elev;
        }

        public void GenerateImages(string baseMapPath, string outputMapFile, string outputProfileFile)
        {
            if (fitReadingSuccess)
            {
                // Drawing happens directly on the loaded base map, which is then saved under
                // outputMapFile; the file at baseMapPath is not written.
                Bitmap baseMap = new Bitmap(baseMapPath);
                Bitmap profileMap = new Bitmap(PROFILE_IMAGE_WIDTH, PROFILE_IMAGE_HEIGHT);
                profileMap.MakeTransparent();
                Graphics mapGraphics = Graphics.FromImage(baseMap);
                Graphics profileGraphics = Graphics.FromImage(profileMap);

                GraphicsPath profilePath = new GraphicsPath();
                GraphicsPath trackPath = new GraphicsPath();

                List<System.Drawing.PointF> profilePoints = new List<System.Drawing.PointF>();
                List<System.Drawing.PointF> trackPoints = new List<System.Drawing.PointF>();
                // The profile polygon opens at the bottom-left corner and closes at the
                // bottom-right one, so FillPath fills the area under the elevation line.
                profilePoints.Add(new System.Drawing.PointF(0, profileMap.Height));

                foreach (GeoPoint gp in geoPointList)
                {
                    // Each point is placed by its distance and bearing relative to
                    // Config.InitialGPSPoint: x = d·cos(b) and y = d·sin(b), scaled and then
                    // shifted by mapCenter; d = 1000 m with b = 0 gives pixel (403, 605).
                    double distance_m = Utils.Distance(new PointF(gp.Lat, gp.Long), Config.InitialGPSPoint);
                    double _bearing_rad = Utils.BearingTo(new PointF(gp.Lat, gp.Long), Config.InitialGPSPoint);

                    float _x = (float)(distance_m * Math.Cos(_bearing_rad));
                    float _y = (float)(distance_m * Math.Sin(_bearing_rad));

                    _x *= MAP_SCALE_FACTOR;
                    _y *= MAP_SCALE_FACTOR;

                    trackPoints.Add(new System.Drawing.PointF(mapCenter.X + _x, mapCenter.Y + _y));
                    // x is the point's share of TotalDistance, and y is its share of MaxHeight
                    // measured down from the top: 5000 m of 10000 m at 50 m on a 100 m scale gives
                    // (200, 50).
                    profilePoints.Add(new System.Drawing.PointF(
                        (gp.Distance / TotalDistance) * profileMap.Width,
                        profileMap.Height - (gp.Elevation / MaxHeight) * profileMap.Height));
                }
                profilePoints.Add(new System.Drawing.PointF(
                    profileMap.Width,
                    profileMap.Height));

                profilePath.AddLines(profilePoints.ToArray());
                trackPath.AddLines(trackPoints.ToArray());

                mapGraphics.DrawPath(new System.Drawing.Pen(UI.Configuration.TrackColor, 3), trackPath);
                profileGraphics.FillPath(new SolidBrush(UI.Configuration.ProfileColor), profilePath);

                baseMap.Save(outputMapFile, System.Drawing.Imaging.ImageFormat.Png);
                profileMap.Save(outputProfileFile, System.Drawing.Imaging.ImageFormat.Png);

                // Frees the drawing handles and lets go of the base map file.
                profilePath.Dispose();
                trackPath.Dispose();
                mapGraphics.Dispose();
                profileGraphics.Dispose();
                baseMap.Dispose();
                profileMap.Dispose();
            }
        }
    }
}
