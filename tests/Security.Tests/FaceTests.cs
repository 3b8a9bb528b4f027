/*
 * Draws face-like images in memory with System.Drawing and runs them through FaceHelper. It
 * extracts a 1032-byte feature and the face's share of the photo, turns byte features into native
 * pointers, ranks stored features against a probe photo, and frees them. Activation state lives in
 * the native engine library and is shared by both facts, so each fact sets it first. Features from
 * ChangeFaceFeature are unmanaged memory and are freed in a finally block even when an assertion
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FENRODOR.XF.Core.Utility;
using Xunit;

namespace Security.Tests
{
    // Through the face engine stand-in (stubs/FaceEngine, built by stubs/start.sh) and stubs/Emgu.CV.
    public class FaceTests
    {
        /// <summary>
        /// These are passed to every FaceHelper call; an empty AppId alone makes extraction fail.
        /// </summary>
        private const string AppId = "face-app", SdkKey = "face-sdk-key";

        // Test-only export of the engine stand-in: sets the device activated or never activated.
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StandInSetActivated(int on);

        // A face-like drawing on a plain background: a head, two eyes and a mouth.
        private static byte[] Face(int eyeY, int mouthWidth, Color skin)
        {
            // A 300 x 400 canvas with the head as the 150 x 200 ellipse at (75, 80). Eyes are
            // drawn at row eyeY, and the mouth is centred on x = 150, so width 60 spans 120 to
            // 180.
            using (var bitmap = new Bitmap(300, 400))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                using (var brush = new SolidBrush(skin))
                {
                    graphics.FillEllipse(brush, 75, 80, 150, 200);
                }
                graphics.FillEllipse(Brushes.Black, 110, eyeY, 25, 18);
                graphics.FillEllipse(Brushes.Black, 165, eyeY, 25, 18);
                graphics.FillRectangle(Brushes.DarkRed, 150 - mouthWidth / 2, 225, mouthWidth, 12);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Same size, with nothing drawn but the background, for the path where no face is found.
        /// </summary>
        private static byte[] Plain()
        {
            using (var bitmap = new Bitmap(300, 400))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.LightGray);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        [Fact]
        public void GetFaceFeature_GivesAFeatureAndTheFaceRatio_ForAFaceOnly_OnAnActivatedDevice()
        {
            // Set on entry because this fact switches activation off at its end, and facts run in
            // no fixed order.
            StandInSetActivated(1);
            byte[] feature = FaceHelper.GetFaceFeature(AppId, SdkKey, Face(140, 60, Color.PeachPuff), out decimal ratio);
            // The feature size is fixed at 1032 bytes; ChangeFaceFeature below drops anything of
            // another length.
            Assert.Equal(1032, feature.Length);
            // The head is 150 x 200 of 300 x 400: a quarter of the photo, less the ellipse's corners.
            Assert.InRange(ratio, 0.2m, 0.3m);
            // Extracting the same drawing again, through the overload without the ratio, gives a
            // byte-identical feature.
            Assert.Equal(feature, FaceHelper.GetFaceFeature(AppId, SdkKey, Face(140, 60, Color.PeachPuff)));

            // No face, an empty AppId and bytes that don't decode as an image each give null
            // rather than an exception.
            Assert.Null(FaceHelper.GetFaceFeature(AppId, SdkKey, Plain()));
            Assert.Null(FaceHelper.GetFaceFeature("", SdkKey, Face(140, 60, Color.PeachPuff)));
            Assert.Null(FaceHelper.GetFaceFeature(AppId, SdkKey, new byte[] { 1, 2, 3 }));

            // The licence check: never activated, init fails, activation is refused, init fails again.
            StandInSetActivated(0);
            Assert.Null(FaceHelper.GetFaceFeature(AppId, SdkKey, Face(140, 60, Color.PeachPuff)));
        }

        [Fact]
        public void CompareFaceFeature_RanksTheSameFaceFirst_AndHonoursScoreAndTopNum()
        {
            StandInSetActivated(1);
            byte[] same = FaceHelper.GetFaceFeature(AppId, SdkKey, Face(140, 60, Color.PeachPuff));
            byte[] other = FaceHelper.GetFaceFeature(AppId, SdkKey, Face(180, 20, Color.Tan));
            // Entries with an empty key, or with a feature that isn't 1032 bytes long, are
            // dropped; the rest keep their insertion order.
            Dictionary<string, IntPtr> features = FaceHelper.ChangeFaceFeature(new Dictionary<string, byte[]>
            {
                { "other", other }, { "same", same }, { "", same }, { "short", new byte[1031] }
            });
            Assert.Equal(new[] { "other", "same" }, features.Keys);
            try
            {
                // Threshold 0 with topNum 5 returns every stored face, highest score first, and
                // the identical drawing scores above 0.99.
                List<dynamic> all = FaceHelper.CompareFaceFeature(AppId, SdkKey, Face(140, 60, Color.PeachPuff), features, 0, 5);
                Assert.Equal(new[] { "same", "other" }, all.Select(d => (string)d.ID));
                Assert.True((float)all[0].Score > 0.99f && (float)all[1].Score < (float)all[0].Score);

                // topNum 1 cuts the result to the best match.
                Assert.Single(FaceHelper.CompareFaceFeature(AppId, SdkKey, Face(140, 60, Color.PeachPuff), features, 0, 1));
                // A threshold halfway between the two scores keeps only the higher one.
                float threshold = ((float)all[1].Score + (float)all[0].Score) / 2;
                Assert.Equal(new[] { "same" }, FaceHelper.CompareFaceFeature(AppId, SdkKey, Face(140, 60, Color.PeachPuff), features, threshold, 5).Select(d => (string)d.ID));
                // No score reaches 1.5, and no match gives null, not an empty list; a probe photo
                // without a face gives null as well.
                Assert.Null(FaceHelper.CompareFaceFeature(AppId, SdkKey, Face(140, 60, Color.PeachPuff), features, 1.5f, 5));
                Assert.Null(FaceHelper.CompareFaceFeature(AppId, SdkKey, Plain(), features, 0, 5));
            }
            finally
            {
                // Frees the native memory behind each pointer; the dictionary's pointers are not
                // used after this.
                FaceHelper.FreeFaceFeature(features);
            }
            // An empty input dictionary gives null rather than an empty result.
            Assert.Null(FaceHelper.ChangeFaceFeature(new Dictionary<string, byte[]>()));
        }
    }
}
