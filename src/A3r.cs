/*
 * Loads particle positions from a binary file, draws each particle as a copy of one sphere model,
 * and lets the keyboard orbit and zoom the camera around the particles' centroid. A3RHelper reads
 * and writes the file, which holds a fixed 40-byte header built by A3RHeader and then three
 * single-precision floats per particle. The game class loads the file in its constructor and fixes
 * the camera target at the mean position. From then on, Update changes only the camera position
 * and up vector, and Draw turns these into view and projection matrices each frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace cydeZa
{
    public static class A3RHelper
    {
        /// <summary>
        /// The header layout, in GetBytes and ReadBytes order, is: 4 bytes of ASCII file type, an
        /// Int32 particle count, an Int32 data offset, 12 bytes of ASCII version and a double
        /// radius. Both methods must keep this same order, because ReadBytes slices its input by
        /// each field's byte length.
        /// </summary>
        private class A3RHeader
        {
            private String _fileType = "a3r";
            private Int32 _particlesCount = 0;
            private String _version = "a";
            private Int32 _dataStart = 0;
            private double _particleRadius = 1.0;

            public A3RHeader()
            {
                // GetSize serializes a whole header, whose length is fixed at 40, so a new header
                // places the data right after itself. This 40 is the value that gets written,
                // while LoadA3R seeks to whatever offset the file holds.
                _dataStart = GetSize();
            }

            public Int32 DataStart
            {
                get { return _dataStart; }
            }

            #region Byte properties
            protected Byte[] FileTypeBytes
            {
                get
                {
                    ASCIIEncoding _encoder = new ASCIIEncoding();
                    // The field is fixed at 4 bytes. A shorter type string is padded with zeros,
                    // and one longer than 4 characters makes the encoder throw.
                    Byte[] _buffer = new Byte[4];
                    _encoder.GetBytes(_fileType, 0, _fileType.Length, _buffer, 0);
                    return _buffer;
                }

                set
                {
                    ASCIIEncoding enc = new ASCIIEncoding();
                    // The decoded string keeps the buffer's zero padding, so a three-letter type
                    // read from the 4 bytes ends with one NUL character. The getter still fits
                    // that string into 4 bytes.
                    _fileType = enc.GetString(value);
                }
            }

            /// <summary>
            /// Gets or sets the particles count.
            /// </summary>
            /// <value>The particles count.</value>
            public int ParticlesCount
            {
                get
                { return _particlesCount; }
                set
                { _particlesCount = value; }
            }


            protected Byte[] ParticlesCountBytes
            {
                get { return BitConverter.GetBytes(_particlesCount); }

                set { _particlesCount = BitConverter.ToInt32(value, 0); }
            }

            protected Byte[] VersionBytes
            {
                get
                {
                    ASCIIEncoding _encoder = new ASCIIEncoding();
                    // The field is fixed at 12 bytes. Shorter versions are zero-padded, the
                    // padding survives a read as NUL characters, and a version over 12 characters
                    // makes the encoder throw.
                    Byte[] _buffer = new Byte[12];
                    _encoder.GetBytes(_version, 0, _version.Length, _buffer, 0);
                    return _buffer;
                }

                set
                {
                    ASCIIEncoding enc = new ASCIIEncoding();
                    _version = enc.GetString(value);
                }
            }

            protected Byte[] DataStartBytes
            {
                get { return BitConverter.GetBytes(_dataStart); }
                set { _dataStart = BitConverter.ToInt32(value, 0); }
            }

            /// <summary>
            /// Gets or sets the particle radius.
            /// </summary>
            /// <value>The particle radius.</value>
            public double ParticleRadius
            {
                get
                { return _particleRadius; }
                set
                { _particleRadius = value; }
            }


            protected Byte[] ParticleRadiusBytes
            {
                get { return BitConverter.GetBytes(_particleRadius); }

                set { _particleRadius = BitConverter.ToDouble(value, 0); }
            }
            #endregion


            /// <summary>
            /// This always returns 40, since GetBytes allocates a fixed 40-byte array whatever the
            /// field values are.
            /// </summary>
            public int GetSize()
            {
                return this.GetBytes().Length;
            }

            /// <summary>
            /// Each slice length comes from the byte-property getter of a fresh header, giving
            /// lengths 4, 4, 4, 12 and 8 at offsets 0, 4, 8, 12 and 24. Bytes past offset 32 are
            /// ignored, and no field value is checked.
            /// </summary>
            public static A3RHeader ReadBytes(Byte[] input)
            {
                A3RHeader header = new A3RHeader();
                int _position = 0;

                header.FileTypeBytes = input.Skip(_position).Take(header.FileTypeBytes.Length).ToArray();
                _position += header.FileTypeBytes.Length;

                header.ParticlesCountBytes = input.Skip(_position).Take(header.ParticlesCountBytes.Length).ToArray();
                _position += header.ParticlesCountBytes.Length;

                header.DataStartBytes = input.Skip(_position).Take(header.DataStartBytes.Length).ToArray();
                _position += header.DataStartBytes.Length;

                header.VersionBytes = input.Skip(_position).Take(header.VersionBytes.Length).ToArray();
                _position += header.VersionBytes.Length;

                header.ParticleRadiusBytes = input.Skip(_position).Take(header.ParticleRadiusBytes.Length).ToArray();
                _position += header.ParticleRadiusBytes.Length;

                return header;
            }

            /// <summary>
            /// Returns the object's data in a serialized format.
            /// </summary>
            /// <returns>A Byte[] array containing the serialized version of the object.</returns>
            public Byte[] GetBytes()
            {
                Byte[] fileTypeBytes = this.FileTypeBytes;
                Byte[] particlesCountBytes = this.ParticlesCountBytes;
                Byte[] dataStartBytes = this.DataStartBytes;
                Byte[] versionBytes = this.VersionBytes;
                Byte[] particleRadiusBytes = this.ParticleRadiusBytes;

                // The fields fill 32 bytes and the last 8 stay zero. This 40 is the length that
                // GetSize and DataStart report.
                Byte[] _result = new Byte[40];
                int _position = 0;

                fileTypeBytes.CopyTo(_result, _position);
                _position += fileTypeBytes.Length;

                particlesCountBytes.CopyTo(_result, _position);
                _position += particlesCountBytes.Length;

                dataStartBytes.CopyTo(_result, _position);
                _position += dataStartBytes.Length;

                versionBytes.CopyTo(_result, _position);
                _position += versionBytes.Length;

                particleRadiusBytes.CopyTo(_result, _position);
                _position += particleRadiusBytes.Length;

                return _result;
            }
        }


        /// <summary>
        /// Reads the header, jumps to its data offset, then reads ParticlesCount positions of 12
        /// bytes each. A file holding fewer positions makes ReadSingle throw EndOfStreamException.
        /// </summary>
        public static particle[] LoadA3R(string filename)
        {
            A3RHeader header = new A3RHeader();
            List<particle> particles = new List<particle>();

            using (FileStream fileStream = File.OpenRead(filename))
                using (BinaryReader reader = new BinaryReader(fileStream))
            {
                // A default header is built here only to learn the header length of 40 bytes.
                var _buffer = new byte[header.GetBytes().Length];
                reader.Read(_buffer, 0, _buffer.Length);
                header = A3RHeader.ReadBytes(_buffer);

                // Seeking by the stored offset, rather than by the buffer length, lets the
                // positions start wherever the header says.
                fileStream.Seek(header.DataStart, SeekOrigin.Begin);

                for (var i = 0; i < header.ParticlesCount; i++)
                {
                    // Only the position is read per particle. a comes from the header's radius, and
                    // v and f keep their defaults.
                    var newParticle = new particle();
                    newParticle.a = header.ParticleRadius;

                    newParticle.r.X = reader.ReadSingle();
                    newParticle.r.Y = reader.ReadSingle();
                    newParticle.r.Z = reader.ReadSingle();

                    particles.Add(newParticle);
                }

                reader.Close();
                fileStream.Close();
            }

            return particles.ToArray();
        }

        /// <summary>
        /// Only r is written for each particle, so v and f are not stored. Every a except the first
        /// is dropped, since the file keeps one radius for all particles. With an empty array the
        /// radius stays 1.0 and the file is just the 40-byte header.
        /// </summary>
        public static void SaveA3R(particle[] particles, string filename)
        {
            A3RHeader header = new A3RHeader();
            header.ParticlesCount = particles.Length;
            if (particles.Length > 0) header.ParticleRadius = particles[0].a;

            using (FileStream fileStream = File.Create(filename))
                using (BinaryWriter writer = new BinaryWriter(fileStream))
            {
                writer.Write(header.GetBytes());

                for (var i = 0; i < particles.Length;i++)
                {
                    var p=particles[i];
                    // Vector3 components are float, so each position takes 12 bytes, matching the
                    // three ReadSingle calls in LoadA3R.
                    writer.Write(p.r.X);
                    writer.Write(p.r.Y);
                    writer.Write(p.r.Z);
                }

                writer.Close();
                fileStream.Close();
            }

        }
    }

    /// <summary>
    /// Only r and a pass through A3RHelper's file format; v and f are never read or written there.
    /// </summary>
    public class particle
    {
        public Vector3 r = new Vector3();
        public Vector3 v = new Vector3();
        public Vector3 f = new Vector3();
        public double a = 1;

    }

    static class Program
    {
        static void Main(string[] args)
        {
            // The using block disposes the game once Run returns.
            using (a3r game = new a3r())
                game.Run();
        }
    }

    public class a3r : Game
    {
        private GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        private Model Model_Sph;
        private float aspectRatio;
        private Vector3 cameraPosition = new Vector3(100.0f, 0.0f, 0.0f);
        private Vector3 cameraTarget = new Vector3(0.0f, 0.0f, 0.0f);
        private Vector3 cameraUpVector = Vector3.Up;
        private float particleRadius;
        private int N;
        

        private particle[] particles;

        /// <summary>
        /// Loads the file from the working directory. At least one particle is needed, because
        /// particles[0] sets the drawn radius for all of them and N divides the position sum. For
        /// example, particles at (0,0,0) and (2,4,6) give a target of (1,2,3). The camera starts at
        /// (100,0,0) whatever that target is.
        /// </summary>
        public a3r()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";

            particles = A3RHelper.LoadA3R("09700.a3r");
            particleRadius = (float)particles[0].a;
            N = particles.Length;

            for (int i = 0; i < N; i++) cameraTarget+= particles[i].r;
            cameraTarget /= N;

        }

        protected override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);            
            // This single model is the shape drawn for every particle.
            Model_Sph = Content.Load<Model>(@"Filess\Model_Sph");
            aspectRatio = graphics.GraphicsDevice.Viewport.AspectRatio;
        }
        protected override void UnloadContent()
        {
        }

        protected override void Update(GameTime gameTime)
        {
            KeyboardState kbState = Keyboard.GetState();
            if (kbState.IsKeyDown(Keys.Escape)) Exit();            


            // The camera orbits a fixed target. Each frame the ray from camera to target is
            // rotated or resized, and the camera position is rebuilt from it at the end.
            Vector3 viewRay = cameraTarget - cameraPosition;
        Vector3 viewDir=viewRay;
            viewDir.Normalize();

            Vector3 upVect = cameraUpVector;
            // This axis is perpendicular to both the view direction and up, and it is used for the
            // Z and X turns. viewDir and this axis are taken before any key is applied, so later
            // keys in the same frame turn about the frame's starting axes.
            Vector3 left = Vector3.Cross(viewDir, upVect);

            // The half-degree step is per target frame (1/60 s) and is scaled by the elapsed
            // milliseconds, so the camera turns 30° a second.
            float angleStep = MathHelper.ToRadians(0.5f) / (float)TargetElapsedTime.TotalMilliseconds;    // 0.5d elev/azim
            // posDelta applies per Update call and is not scaled by elapsed time. At 60 calls a
            // second, holding W or S moves the camera 120 units a second.
            float posDelta = 2.0f;

            if (kbState.IsKeyDown(Keys.D))
            {
                // D and A turn the ray about the up vector; holding both cancels out.
                viewRay = Vector3.Transform(viewRay, Matrix.CreateFromAxisAngle(upVect, -(float)gameTime.ElapsedGameTime.TotalMilliseconds * angleStep));
            }

            if (kbState.IsKeyDown(Keys.A))
            {
                viewRay = Vector3.Transform(viewRay, Matrix.CreateFromAxisAngle(upVect, (float)gameTime.ElapsedGameTime.TotalMilliseconds * angleStep));
            }

            if (kbState.IsKeyDown(Keys.Z))
            {
                // Z and X turn the up vector together with the ray, so the two stay perpendicular.
                viewRay = Vector3.Transform(viewRay, Matrix.CreateFromAxisAngle(left, (float)gameTime.ElapsedGameTime.TotalMilliseconds * angleStep));
                upVect = Vector3.Transform(upVect, Matrix.CreateFromAxisAngle(left, (float)gameTime.ElapsedGameTime.TotalMilliseconds * angleStep));
            }

            if (kbState.IsKeyDown(Keys.X))
            {
                viewRay = Vector3.Transform(viewRay, Matrix.CreateFromAxisAngle(left, -(float)gameTime.ElapsedGameTime.TotalMilliseconds * angleStep));
                upVect = Vector3.Transform(upVect, Matrix.CreateFromAxisAngle(left, -(float)gameTime.ElapsedGameTime.TotalMilliseconds * angleStep));
            }

            if (kbState.IsKeyDown(Keys.C))
            {
                // C and V turn only the up vector about the view direction, rolling the picture
                // without moving the camera.
                upVect = Vector3.Transform(upVect, Matrix.CreateFromAxisAngle(viewDir, (float)gameTime.ElapsedGameTime.TotalMilliseconds * angleStep));
            }

            if (kbState.IsKeyDown(Keys.V))
            {
                upVect = Vector3.Transform(upVect, Matrix.CreateFromAxisAngle(viewDir, -(float)gameTime.ElapsedGameTime.TotalMilliseconds * angleStep));
            }

            // Zoom stops short of the target, where the view ray would have no direction.
            if (kbState.IsKeyDown(Keys.W) && viewRay.Length() > posDelta)
            {
                // Shortening the ray moves the camera toward the target. For example, with the
                // target at (0,0,0) and the camera at (100,0,0), viewRay is (-100,0,0) and viewDir
                // is (-1,0,0). One frame leaves viewRay at (-98,0,0), so the camera ends at
                // (98,0,0).
                viewRay -= viewDir * posDelta;
            }

            if (kbState.IsKeyDown(Keys.S))
            {
                // S has no limit, but the far plane in Draw clips particles more than 10000 units
                // away.
                viewRay += viewDir * posDelta;
            }    



            cameraPosition = cameraTarget - viewRay;
            cameraUpVector = upVect;

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Yellow);
            for(int i=0; i<N;i++){
            // Every particle uses the same view and projection, and each copy of the model is
            // scaled by the one shared radius and moved to its position. The projection has a 45°
            // field of view and clips anything nearer than 1 or farther than 10000 units.
            DrawModel(Model_Sph,particles[i].r,particleRadius,
            Matrix.CreateLookAt(cameraPosition, cameraTarget, cameraUpVector),
                Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45.0f), aspectRatio, 1.0f, 10000.0f));
            }
            base.Draw(gameTime);
        }

        /// <summary>
        /// The foreach casts every effect of every mesh to BasicEffect, so a model using another
        /// effect type throws InvalidCastException. The world matrix scales about the model's
        /// origin first and then translates, so scaling does not shift where that origin lands.
        /// </summary>
        private void DrawModel(Model model,Vector3 position, float scale, Matrix viewMatrix, Matrix projectionMatrix)
        {
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.EnableDefaultLighting();
                    effect.Projection = projectionMatrix;
                    effect.View = viewMatrix;
                    effect.World = Matrix.CreateScale(scale) * Matrix.CreateTranslation(position);
                }
                mesh.Draw();
            }
        }
    }
}
