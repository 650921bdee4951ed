/*
 * Holds the scene state that Game1 reads every frame: the ground's vertex buffer, camera position
 * and matrices, sun position and power, and the render target used for shadows. The constructor
 * builds the ground, camera and sun, then computes an initial light matrix. Game1 then moves
 * campos and sunpos directly and calls updatesun and updatecam on each Update to rebuild the
 * matrices. updatesun also makes sunpower drift up and down on its own.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Physics
{
    public class world
    {
        public VertexBuffer groundvb;

        //Camera
        public Vector3 campos;
        public Matrix viewmatrix;
        public Matrix projectionmatrix;
       
        public Vector3 sunpos;
        public float sunpower;

        public Vector3 center;
        public float ambient;
        public Matrix lightsViewProjectionMatrix;

        public float aspectratio;
        public RenderTarget2D renderTarget;
        public Texture2D shadowmap;
        public List<float> temperatures;

        /// <summary>
        /// The change applied to sunpower on each update; updatesun flips its sign at the bounds.
        /// </summary>
        private float modpower = 0;
        public world(GraphicsDevice device)
        {
        setupgroundvertices(device);
        setupcamera(device);
        setupsun();
        setuptemperatures();
        center = Vector3.Zero;
        var pp = device.PresentationParameters;
        // Matches the back buffer size and has a 24-bit depth buffer, so the ShadowMap pass gets
        // depth testing; Draw later passes it to the effect as the shadow map.
        renderTarget = new RenderTarget2D(device, pp.BackBufferWidth, pp.BackBufferHeight, true, device.DisplayMode.Format, DepthFormat.Depth24);
        shadowmap = new Texture2D(device, pp.BackBufferWidth, pp.BackBufferHeight);
        // Needs aspectratio from setupcamera and sunpos from setupsun, so both must run first;
        // this fills lightsViewProjectionMatrix before the first frame.
        updatesun(new GameTime());
        }

        /// <summary>
        /// Builds two triangles covering a 200 by 200 square centred on the origin, with texture
        /// coordinates running 0 to 1 across it; Draw issues exactly these six vertices.
        /// </summary>
        private void setupgroundvertices(GraphicsDevice device)
        {
            // The ground lies in the Y=0 plane, so its normal points straight up.
            var normal = new Vector3(0, 1, 0);
            List<VertexPositionNormalTexture> vertices = new List<VertexPositionNormalTexture>();
            vertices.Add(new VertexPositionNormalTexture(new Vector3(-100, 0, -100), normal, new Vector2(0, 0)));
            vertices.Add(new VertexPositionNormalTexture(new Vector3(100, 0, -100), normal, new Vector2(1, 0)));
            vertices.Add(new VertexPositionNormalTexture(new Vector3(-100, 0, 100), normal, new Vector2(0, 1)));

            vertices.Add(new VertexPositionNormalTexture(new Vector3(100, 0, -100), normal, new Vector2(1, 0)));
            vertices.Add(new VertexPositionNormalTexture(new Vector3(-100, 0, 100), normal, new Vector2(0, 1)));
            vertices.Add(new VertexPositionNormalTexture(new Vector3(100, 0, 100), normal, new Vector2(1, 1)));

            groundvb = new VertexBuffer(device, VertexPositionNormalTexture.VertexDeclaration, vertices.Count, BufferUsage.WriteOnly);
            groundvb.SetData(vertices.ToArray());
        }
        private void setupcamera(GraphicsDevice device)
        {
            aspectratio = device.Viewport.AspectRatio;
            campos = new Vector3(125, 140, 215);
            viewmatrix = Matrix.CreateLookAt(campos, new Vector3(0, 0, 0), new Vector3(0, 1, 0));
            // Near plane 10 and far plane 400; the starting camera sits about 285 units from the
            // origin, inside that range.
            projectionmatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4,aspectratio, 10, 400);
        }
        private void setuptemperatures()
        {
            //0-100 celsius
            temperatures=new List<float>();
            // Index a holds 100 - a, so temperatures[0] is 100 and temperatures[100] is 0.
            for (int a = 0; a < 101; a++){temperatures.Add(100-a);}

        }
        private void setupsun()
        {
            sunpos = new Vector3(120, 51, 120);
            ambient = 1f;
            sunpower = 0.7f;
            
        }
        public void updatecam()
        {
                      // Only the view is rebuilt, always looking at the origin; the projection
                      // stays as setupcamera made it.
                      viewmatrix = Matrix.CreateLookAt(campos, new Vector3(0, 0, 0), Vector3.Up);
        }
        public void updatesun(GameTime gt)
        {
            // Starting at 0.7, sunpower falls by 0.001 per call until it drops below -0.05, then
            // rises back to 0.7, so each swing takes about 750 updates.
            if (sunpower >= 0.7f) modpower = -0.001f;
            if (sunpower < -0.05f) modpower = 0.001f;
            sunpower += modpower;

                        var viewMatrix = Matrix.CreateLookAt(sunpos, new Vector3(0, 0, 0), new Vector3(0, 1, 0));
                        // The light uses the same 45-degree field of view, aspect ratio and clip
                        // range as the camera, looking from sunpos toward the origin.
                        var projectionmatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, aspectratio, 10, 400);
                        lightsViewProjectionMatrix = viewMatrix * projectionmatrix;
            
        }
    }
}
