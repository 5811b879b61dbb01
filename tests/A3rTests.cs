/*
 * Tests check that A3RHelper writes and reads particle files, and that the a3r viewer draws and
 * moves its camera as expected. The save and load tests read and write temp files directly. The
 * viewer tests first write a two-particle file named 09700.a3r into a fresh temp folder and make
 * that folder the working directory.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace cydeZa
{
    public class A3rTests
    {
        [Fact]
        public void SaveA3R_writes_header_and_floats_and_LoadA3R_reads_them_back()
        {
            string file = Path.GetTempFileName();
            var particles = new[] { new particle { r = new Vector3(1, 2, 3), a = 2.5 }, new particle { r = new Vector3(-4, 5.5f, 6) } };

            A3RHelper.SaveA3R(particles, file);
            particle[] loaded = A3RHelper.LoadA3R(file);

            // A 40-byte header plus 12 bytes per particle, which leaves room only for the three
            // floats of r.
            Assert.Equal(40 + 2 * 12, new FileInfo(file).Length);
            Assert.Equal(new[] { particles[0].r, particles[1].r }, new[] { loaded[0].r, loaded[1].r });
            // The second particle was saved without a, yet both loaded particles are expected to
            // have 2.5.
            Assert.All(loaded, p => Assert.Equal(2.5, p.a));
        }

        [Fact]
        public void LoadA3R_seeks_to_the_stored_data_start()
        {
            string file = Path.GetTempFileName();
            A3RHelper.SaveA3R(new[] { new particle { r = new Vector3(7, 8, 9) } }, file);
            byte[] bytes = File.ReadAllBytes(file);
            byte[] moved = new byte[bytes.Length + 8];
            // Copies the 40-byte header, then moves the single particle's 12 bytes 8 bytes later,
            // to offset 48.
            Array.Copy(bytes, moved, 40);
            Array.Copy(bytes, 40, moved, 48, 12);
            // The int at byte 8 now says the data starts at 48, so the load only succeeds if it
            // seeks there rather than assuming 40.
            BitConverter.GetBytes(48).CopyTo(moved, 8);
            File.WriteAllBytes(file, moved);

            Assert.Equal(new Vector3(7, 8, 9), A3RHelper.LoadA3R(file)[0].r);
        }

        [Fact]
        public void Viewer_draws_a_sphere_for_each_particle_on_yellow()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            A3RHelper.SaveA3R(new[] { new particle { r = new Vector3(0, 10, 0) }, new particle { r = new Vector3(0, -10, 0) } },
                Path.Combine(dir, "09700.a3r"));
            // The viewer is expected to find 09700.a3r in the working directory, so that directory
            // must be set before the game is created.
            Directory.SetCurrentDirectory(dir);

            using (a3r game = new a3r())
            {
                game.RunOneFrame();
                var size = game.GraphicsDevice.PresentationParameters.Bounds;
                var pixels = new Color[size.Width * size.Height];
                game.GraphicsDevice.GetBackBufferData(pixels);

                // The camera looks from 100 units away along -X with a 45° field of view, so
                // y = ±10 lands 10 / (100 tan 22.5°) of the half height from the middle.
                int dy = (int)(size.Height / 2 * 10 / (100 * Math.Tan(MathHelper.ToRadians(22.5f))));
                // The corner pixel is yellow background. Screen rows grow downward, so y = +10 is
                // checked above the middle row.
                Assert.Equal(Color.Yellow, pixels[0]);
                Assert.NotEqual(Color.Yellow, pixels[(size.Height / 2 - dy) * size.Width + size.Width / 2]);
                Assert.NotEqual(Color.Yellow, pixels[(size.Height / 2 + dy) * size.Width + size.Width / 2]);
            }
        }

        class SteppedViewer : a3r
        {
            /// <summary>
            /// Runs one update step with zero total time and an elapsed time of one frame.
            /// </summary>
            public void Step() => Update(new GameTime(TimeSpan.Zero, TargetElapsedTime));
            public Vector3 Ray => Field("cameraTarget") - Field("cameraPosition");
            /// <summary>
            /// Reads the viewer's private camera fields by reflection, so Ray depends on those
            /// field names.
            /// </summary>
            Vector3 Field(string name) => (Vector3)typeof(a3r).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }

        [Fact]
        public void Held_keys_zoom_up_to_the_centre_and_turn_the_camera_half_a_degree_a_frame()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            A3RHelper.SaveA3R(new[] { new particle { r = new Vector3(0, 10, 0) }, new particle { r = new Vector3(0, -10, 0) } },
                Path.Combine(dir, "09700.a3r"));
            Directory.SetCurrentDirectory(dir);
            using (var game = new SteppedViewer())
            {
                var keys = new List<Keys> { Keys.W };
                // Calls Keyboard's non-public SetKeys so the viewer sees W as held.
                typeof(Keyboard).GetMethod("SetKeys", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { keys });
                // 100 units from the centre, 2 a frame: the 50th step would land on it.
                for (int i = 0; i < 60; i++) game.Step();
                // After 60 steps the camera is still 1 to 2 units short of the target, so the zoom
                // stops before the centre.
                Assert.InRange(game.Ray.Length(), 1f, 2f);

                // Changes the held key in place to D; the list is not passed to SetKeys again.
                keys[0] = Keys.D;
                Vector3 before = game.Ray;
                game.Step();
                // The angle between the view rays before and after one step should be 0.5° to one
                // decimal place.
                Assert.Equal(0.5, MathHelper.ToDegrees(MathF.Acos(Vector3.Dot(Vector3.Normalize(before), Vector3.Normalize(game.Ray)))), 1);
            }
        }
    }
}
