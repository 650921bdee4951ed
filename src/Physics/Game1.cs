/*
 * Runs an XNA game that grows a field of up to 256 randomly placed nodes on a square ground and
 * draws them with a two-pass shadow technique lit by a movable, pulsing sun. Initialize builds the
 * shared static world and the node list. LoadContent loads the shader and models and generates
 * sixteen tinted textures. Each frame, Update adds a node, advances the nodes, reads keys and
 * refreshes the sun and camera matrices. Draw then renders the scene into the world's render
 * target with the ShadowMap technique, and again to the screen with ShadowedScene, feeding the
 * first result in as the shadow map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Physics
{

    public class Game1 : Microsoft.Xna.Framework.Game
    {
        //Graphics
        GraphicsDeviceManager graphics;
        GraphicsDevice device;
        SpriteBatch spriteBatch;
        SpriteFont sf;
        StringBuilder sbdebug;
       
        //Frametime
        GameTime gt;

        //Input
        KeyboardState oldks;
        KeyboardState ks;
     
        //world
        public static world theworld;
        /// <summary>
        /// Moved by the I, K, J, L, U and O keys in handleinput.
        /// </summary>
        node anode;
        List<node> nodez;
        List<Vector3> groundvectors;
        Texture2D groundtexture;
        /// <summary>
        /// Sixteen generated textures: nodes pick theirs by texindex, the ground uses index 15 and
        /// the sun marker index 0.
        /// </summary>
        List<Texture2D> nodetexs;

        //Models
        Effect effect;
        Model nodemodel;
        Model  sunmodel;
        zektar.tex atex;


        public Game1(){
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
        }

        /// <summary>
        /// Runs at startup and again whenever Space is held in handleinput, so every field it sets
        /// goes back to a fresh state on restart.
        /// </summary>
        protected override void Initialize()
        {
            //General settingsz stuffz meatz
            graphics.PreferredBackBufferWidth = settings.width;
            graphics.PreferredBackBufferHeight = settings.height;
            graphics.IsFullScreen = settings.isfullscreen;
            graphics.ApplyChanges();
            Window.Title = settings.windowtitle;
            sbdebug =new StringBuilder();
            //
            groundvectors =new List<Vector3>();
            gt = new GameTime();
            
            // On a restart, the previous world's render target is disposed before the new world
            // allocates its own.
            if (theworld != null) theworld.renderTarget.Dispose();
            // Built after ApplyChanges so that the world's render target and shadow map match the
            // new back buffer size.
            theworld=new world(graphics.GraphicsDevice);

            anode = new node();
            nodez = new List<node>();

            // Both key states start from the current keyboard, so the first handleinput has a
            // previous state to compare against.
            oldks = Keyboard.GetState();
            ks = oldks;
            base.Initialize();
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            sf=Content.Load<SpriteFont>("consolas8");
            device = graphics.GraphicsDevice;
            
            effect = Content.Load<Effect>("zekshadow");
            groundtexture = Content.Load<Texture2D>("roko");
            nodemodel = Content.Load<Model>("metalcube");
            sunmodel = Content.Load<Model>("sphere");

         

            // Every part of the cube model is switched to the shared shadow effect, so the
            // technique and parameters set on effect in drawscene also govern these meshes.
            foreach (var mesh in nodemodel.Meshes)
            {
                foreach (var meshpart in mesh.MeshParts) { meshpart.Effect = effect; }
            }
            //Generate debug texture arrays
            if (nodetexs != null) foreach (Texture2D old in nodetexs) old.Dispose();
            nodetexs=new List<Texture2D>();
            Color tempcolor=new Color();
            // One random starting colour; each iteration below alters it further, so the changes
            // build up across the sixteen textures.
            tempcolor=zektar.utilz.randomColor();
            for (int k = 0; k < 16; k++){
                atex = new zektar.tex(settings.width, settings.height, device);

                // The angle steps by 11 degrees from 0 to 165, so the sine stays between 0 and 1
                // and bb2 between 0 and 127; 90 degrees is never hit, and the peak is 127 at k=8
                // (88 degrees).
                float b3 = (float)Math.Sin(MathHelper.ToRadians( (k * 11)));
                byte bb2=(byte)(int)(128*b3);
                // Byte arithmetic wraps around. At k=0, bb2 is 0, so B drops by 255, which is the
                // same as adding 1 modulo 256, and R is unchanged. At k=8, B drops by 128 and R by
                // 127.
                tempcolor.B -= (byte)(255-bb2);
                tempcolor.R -= bb2;
                atex.color(tempcolor);
                atex.setcolor();
                // Only the texture is kept; atex is overwritten on the next iteration.
                nodetexs.Add(atex.thetex);


            }
        }

        protected override void UnloadContent()
        {

        }

        protected override void Update(GameTime gameTime)
        {
            
            sbdebug.Clear();
            gt = gameTime;
      

            // Adds at most one node per frame until the list holds 256. Each node gets a pyramid
            // vertex buffer and X and Z drawn with the bounds -100 and 100, the ground's
            // half-width. At 60 frames per second the field fills in about 4.3 seconds.
            if (nodez.Count < 256){   node ann = new  node();ann.buildpyramidmodel(GraphicsDevice); ann.pos.X = zektar.utilz.randomNumberNeg(-100, 100); ann.pos.Z = zektar.utilz.randomNumberNeg(-100, 100); nodez.Add(ann); }
            for (int rune = 0; rune < nodez.Count; rune++)
            {
                nodez[rune].update();
            }

            // Input runs before the sun and camera refresh, so key moves to campos and sunpos show
            // up in this frame's view and light matrices.
            handleinput();
            theworld.updatesun(gameTime);
            theworld.updatecam();
            

            
            // The debug text is rebuilt every frame after the Clear at the top of Update, and Draw
            // prints it.
            if (settings.showdebug)
            {
                sbdebug.AppendLine(gt.TotalGameTime.ToString());
                sbdebug.AppendLine(" campos:" + theworld.campos.ToString());
                sbdebug.AppendLine(" sunpos:" + theworld.sunpos + " power: " + theworld.sunpower);
                sbdebug.AppendLine(" node count:" + nodez.Count);
                sbdebug.AppendLine("_________________________________________");
            }
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // These states are set every frame because SpriteBatch changes the blend, depth and
            // rasterizer states when the debug overlay is drawn.
            device.BlendState = BlendState.Opaque;
            device.DepthStencilState = DepthStencilState.Default;
            device.RasterizerState = RasterizerState.CullCounterClockwise;

            // First pass: the scene goes into the world's render target with the ShadowMap
            // technique, while xShadowMap is still null from the end of the previous frame.
            device.SetRenderTarget(theworld.renderTarget);
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
            drawscene("ShadowMap");

            device.SetRenderTarget(null);
            // Second pass: the just-filled render target is handed to the effect as the shadow map
            // while drawing to the back buffer with ShadowedScene.
            theworld.shadowmap = theworld.renderTarget;
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
            drawscene("ShadowedScene");
            
            // Cleared so that the next frame's first pass, which writes into this render target,
            // runs with no shadow map bound.
            theworld.shadowmap = null;
            if (settings.showdebug)
            {
                spriteBatch.Begin();
                for (int a = 0; a < nodetexs.Count; a++){
                    
                    // Lays the sixteen textures in a strip along the bottom of the screen. At 800
                    // wide, each tile is 50 by 16 pixels, with texture a at x = 50a and y = 584,
                    // cut from the texture's top-left corner.
                    spriteBatch.Draw(nodetexs[a], new Vector2(settings.width / 16 * a, settings.height - 16), new Rectangle(0, 0, settings.width / 16, 16), Color.White);
                    
                    spriteBatch.DrawString(sf, a.ToString(), new Vector2(settings.width/16*a,  settings.height-16), Color.WhiteSmoke);
                }
                
                spriteBatch.DrawString(sf, sbdebug, new Vector2(0, 0), Color.WhiteSmoke);
                spriteBatch.End();
            }
            
            base.Draw(gameTime);

        }

        /// <summary>
        /// Draws the ground, the sun marker and every node with the given technique. Draw calls it
        /// once per pass, and each part sets its own world matrix and texture before drawing.
        /// </summary>
        void drawscene(string technique)
        {
       
            Matrix worldMatrix = Matrix.Identity;
            effect.CurrentTechnique = effect.Techniques[technique];
            effect.Parameters["xWorldViewProjection"]
                .SetValue(worldMatrix * theworld.viewmatrix * theworld.projectionmatrix);
            effect.Parameters["xTexture"].SetValue(nodetexs[15]);
            effect.Parameters["xWorld"].SetValue(worldMatrix);
            effect.Parameters["xAmbient"].SetValue(theworld.ambient);
            effect.Parameters["xLightPos"].SetValue(theworld.sunpos);
            effect.Parameters["xLightPower"].SetValue(theworld.sunpower);
            effect.Parameters["xLightsWorldViewProjection"].SetValue(theworld.lightsViewProjectionMatrix);
            effect.Parameters["xShadowMap"].SetValue(theworld.shadowmap);

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {

                pass.Apply();
                device.SetVertexBuffer(theworld.groundvb);
                // The ground buffer holds six vertices, two separate triangles.
                device.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
            }


            Matrix[] transforms = new Matrix[sunmodel.Bones.Count];
            sunmodel.CopyAbsoluteBoneTransformsTo(transforms);
            // The sun marker is placed at sunpos with no scale or rotation.
            var sunmodelworld = Matrix.Identity*Matrix.CreateTranslation(theworld.sunpos);
            // These meshes' effects are the shared effect assigned in LoadContent, so they render
            // with the technique chosen at the top of this method.
            foreach (ModelMesh mesh in nodemodel.Meshes)
            {
                foreach (Effect ef in mesh.Effects)
                {
                    ef.Parameters["xWorldViewProjection"].SetValue(
                    sunmodelworld * theworld.viewmatrix * theworld.projectionmatrix);
                    ef.Parameters["xTexture"].SetValue(nodetexs[0]);
                    ef.Parameters["xWorld"].SetValue(sunmodelworld);
                    ef.Parameters["xLightPos"].SetValue(theworld.sunpos);
                    ef.Parameters["xLightPower"].SetValue(theworld.sunpower);
                    ef.Parameters["xAmbient"].SetValue(theworld.ambient);
                    // Mirrors the camera matrix: the object's world matrix times the light's
                    // view-projection from updatesun.
                    ef.Parameters["xLightsWorldViewProjection"].SetValue(sunmodelworld * theworld.lightsViewProjectionMatrix);
                    effect.Parameters["xShadowMap"].SetValue(theworld.shadowmap);

                }
                mesh.Draw();
            }
    
            for (int rune = 0; rune < nodez.Count; rune++)
            {
                Matrix[] transforms3 = new Matrix[nodemodel.Bones.Count];
                nodemodel.CopyAbsoluteBoneTransformsTo(transforms3);

                // Row vectors apply left to right. The mesh is scaled by 1.6, rotated by the
                // node's yaw, pitch and roll, and moved to node.pos (CreateWorld with Forward and
                // Up adds no rotation). It is then shifted by (5,0,5), and node.rot is applied
                // about the origin. With rot as identity, a node at (10,0,-20) has its origin land
                // on (15,0,-15).
                Matrix anWorld3 =

                    Matrix.CreateScale(1.6f) *
                    Matrix.CreateFromYawPitchRoll(nodez[rune].yaw, nodez[rune].pitch, nodez[rune].roll)*
                    Matrix.CreateWorld(nodez[rune].pos, Vector3.Forward, Vector3.Up) *
                    Matrix.CreateTranslation(new Vector3(5, 0, 5))*
                    nodez[rune].rot;

                effect.CurrentTechnique = effect.Techniques[technique];
                effect.Parameters["xWorldViewProjection"]
                    .SetValue(anWorld3 * theworld.viewmatrix * theworld.projectionmatrix);
                // texindex must lie within 0 to 15 to index this list.
                effect.Parameters["xTexture"].SetValue(nodetexs[nodez[rune].texindex]);
                effect.Parameters["xWorld"].SetValue(anWorld3);
                effect.Parameters["xAmbient"].SetValue(theworld.ambient);
                effect.Parameters["xLightPos"].SetValue(theworld.sunpos);
                effect.Parameters["xLightPower"].SetValue(theworld.sunpower);
                effect.Parameters["xLightsWorldViewProjection"].SetValue(anWorld3 * theworld.lightsViewProjectionMatrix);
                effect.Parameters["xShadowMap"].SetValue(theworld.shadowmap);
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {

                    pass.Apply();
                    device.SetVertexBuffer(nodez[rune].nodevb);
                    // Four triangles, that is twelve vertices from the start of the node's buffer.
                    device.DrawPrimitives(PrimitiveType.TriangleList, 0, 4);

                }
            }
            
        }
        /// <summary>
        /// Reads the keys once per Update and applies fixed steps of 0.1 per frame to the camera,
        /// the sun and anode. When opposite keys are both held, the later check wins, so Down beats
        /// Up.
        /// </summary>
        public void handleinput(){
            float updown = 0, leftright = 0, frontback = 0,//Movins thingz
                  pitch = 0, yaw = 0, roll = 0,
                  sunx = 0, suny = 0, sunz=0,
                  sunintensity=0;
            float multiplier=1;
            ks = Keyboard.GetState();
            if (ks.IsKeyDown(Keys.Escape)) { this.Exit(); }
            // Holding Space restarts the game on every frame until the key is released.
            if (ks.IsKeyDown(Keys.Space)) { Initialize(); }
            // Tab must be down in both this frame and the previous one; steps then become 1.0 per
            // frame instead of 0.1.
            if (ks.IsKeyDown(Keys.Tab)&oldks.IsKeyDown(Keys.Tab)) { multiplier = 10; }
            if (Keyboard.GetState().IsKeyDown(Keys.Up)) { updown = 0.1f; }
            if (Keyboard.GetState().IsKeyDown(Keys.Down)) { updown = -0.1f; }
            if (Keyboard.GetState().IsKeyDown(Keys.Left)) { leftright = -0.1f; }
            if (Keyboard.GetState().IsKeyDown(Keys.Right)) { leftright = 0.1f; }
            if (Keyboard.GetState().IsKeyDown(Keys.RightShift)) { frontback = 0.1f; }
            if (Keyboard.GetState().IsKeyDown(Keys.RightControl)) { frontback = -0.1f; }
            if (Keyboard.GetState().IsKeyDown(Keys.I)) { pitch = 0.1f; }
            if (Keyboard.GetState().IsKeyDown(Keys.K)) { pitch = -0.1f; }
            if (Keyboard.GetState().IsKeyDown(Keys.J)) { yaw = -0.1f; }
            if (Keyboard.GetState().IsKeyDown(Keys.L)) { yaw = 0.1f; }
            if (Keyboard.GetState().IsKeyDown(Keys.U)) { roll = 0.1f; }            
            if (Keyboard.GetState().IsKeyDown(Keys.O)) { roll = -0.1f; }          
            if (Keyboard.GetState().IsKeyDown(Keys.W)) { suny = 0.1f; }          
            if (Keyboard.GetState().IsKeyDown(Keys.S)) { suny = -0.1f; }          
            if (Keyboard.GetState().IsKeyDown(Keys.A)) { sunx = -0.1f; }          
            if (Keyboard.GetState().IsKeyDown(Keys.D)) { sunx = 0.1f; }          
            if (Keyboard.GetState().IsKeyDown(Keys.Q)) { sunz = 0.1f; }          
            if (Keyboard.GetState().IsKeyDown(Keys.E)) { sunz = -0.1f; }          
            if (Keyboard.GetState().IsKeyDown(Keys.OemPeriod)) { sunintensity = -0.1f; }            
            if (Keyboard.GetState().IsKeyDown(Keys.OemComma)) { sunintensity = 0.1f; }         

            theworld.campos.Y += updown*multiplier;
            theworld.campos.X += leftright*multiplier;
            theworld.campos.Z += frontback*multiplier;
            theworld.sunpos.Y += suny*multiplier;
            theworld.sunpos.X += sunx*multiplier;
            theworld.sunpos.Z += sunz*multiplier;
            // Sun power ignores the multiplier, and updatesun's own drift still applies, so
            // holding a key shifts it by 0.1 plus 0.001 each frame.
            theworld.sunpower += sunintensity;
            anode.pos.Y += pitch*multiplier;
            anode.pos.X += yaw*multiplier;
            anode.pos.Z += roll*multiplier;
            // Saved for the next frame's Tab check.
            oldks = ks;
        }

    }
}
