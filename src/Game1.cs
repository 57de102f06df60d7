/*
 * Sets up a 1024x768 window and loads the backgrounds, a flare, a caustic texture, a tile sheet
 * and three shaders. Each frame it polls input, steps the water simulation, and lets a mouse click
 * throw a rock that splashes once when it reaches the surface. Drawing first renders the water,
 * then builds light rays at quarter resolution by passing through the mask effect and the ray
 * effect, swapping between two small targets. It then composes the backgrounds, the rock and the
 * added rays into fullScene1. Last, it draws waterTarget to the back buffer through water_effect,
 * which samples fullScene1. Initialize must create quadBatch and the render targets before
 * base.Initialize triggers LoadContent, because LoadContent hands them to Water.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
#endregion

namespace WaterTest
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Game
    {
        const int SCREENWIDTH = 1024; // window width
        const int SCREENHEIGHT = 768; // window height
        const bool FULLSCREEN = false;

        GraphicsDeviceManager graphics;
        PresentationParameters pp;
        SpriteBatch spriteBatch;
        QuadBatch quadBatch;

        /// <summary>
        /// Each pair holds this frame's state and last frame's. Update copies current into last
        /// before polling, so comparing the two finds transitions such as the click at the start of
        /// a throw.
        /// </summary>
        public static KeyboardState kb, lkb;
        public static GamePadState gp, lgp;
        public static MouseState ms, lms;

        Texture2D far_background;
        Texture2D mid_background;
        Texture2D backlight;
        Texture2D caustic_tex;
        Texture2D tilesImage;
        Rectangle screenRect;
        Rectangle smallScreenRect;
        Rectangle pixelRect;
        Rectangle dropletRect;
        Rectangle rockRect;

        /// <summary>
        /// X stays 0.5, and Initialize sets Y to 1.0 before LoadContent sends this vector to both
        /// shaders. Because the parameters are set only once at load, later changes to this field
        /// would not reach the effects unless they are set again.
        /// </summary>
        Vector2 backlight_pos = Vector2.One * 0.5f;
        /// <summary>
        /// Horizontal scroll offset in pixels, moved one pixel per frame by the arrow keys. Nothing
        /// changes Y, so it stays zero.
        /// </summary>
        Vector2 background_pos;

        /// <summary>
        /// Quarter-size targets used alternately for the light passes: scene1 holds the silhouette,
        /// scene2 the mask, then scene1 again holds the rays.
        /// </summary>
        RenderTarget2D scene1;
        RenderTarget2D scene2;
        RenderTarget2D fullScene1;
        RenderTarget2D waterTarget;
        RenderTarget2D metaballTarg;
        RenderTarget2D waterParticleTarg;
        public static int screenW, screenH;

        Water water;
        Rock rock;

        Effect mask_effect = null;
        Effect ray_effect = null;
        Effect water_effect = null;

        /// <summary>
        /// Light-ray and mask settings are copied into the effects once in LoadContent, so editing
        /// these fields at runtime has no effect.
        /// </summary>
        float light_size = 1.2f;
        float density = 0.9f;
        float decay = 0.97f;
        float exposure = 0.095f;
        float weight = 0.5f;
        /// <summary>
        /// Advances by 0.05 each update without wrapping, and is passed to water_effect as "angle"
        /// every draw.
        /// </summary>
        float waterDistortAngle = 0f;

        public Game1()
            : base()
        {
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = SCREENWIDTH;
            graphics.PreferredBackBufferHeight = SCREENHEIGHT;
            graphics.IsFullScreen = FULLSCREEN;
            graphics.PreferredDepthStencilFormat = DepthFormat.Depth16;
            Content.RootDirectory = "Content";
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            quadBatch = new QuadBatch(Content, GraphicsDevice, "QuadEffect", "FontTexture");
            pp = GraphicsDevice.PresentationParameters;
            SurfaceFormat format = pp.BackBufferFormat;
            screenW = pp.BackBufferWidth;
            screenH = pp.BackBufferHeight;
            screenRect = new Rectangle(0, 0, screenW, screenH);
            // Matches the quarter-size targets. At 1024x768 this is 256x192.
            smallScreenRect = new Rectangle(0, 0, screenW / 4, screenH / 4);

            // Every target copies the back buffer's format, depth format and multisample count.
            // DiscardContents means a target must be fully redrawn each time it is set again,
            // which the draw order does.
            fullScene1 = new RenderTarget2D(GraphicsDevice,
                screenW, screenH, false, format,
                pp.DepthStencilFormat, pp.MultiSampleCount,
                RenderTargetUsage.DiscardContents);

            waterTarget = new RenderTarget2D(GraphicsDevice,
                screenW, screenH, false, format,
                pp.DepthStencilFormat, pp.MultiSampleCount,
                RenderTargetUsage.DiscardContents);

            scene1 = new RenderTarget2D(GraphicsDevice,
                screenW / 4, screenH / 4, false, format,
                pp.DepthStencilFormat, pp.MultiSampleCount,
                RenderTargetUsage.DiscardContents);
            scene2 = new RenderTarget2D(GraphicsDevice,
                screenW / 4, screenH / 4, false, format,
                pp.DepthStencilFormat, pp.MultiSampleCount,
                RenderTargetUsage.DiscardContents);

            // Full-size targets (the divisor is 1), handed to Water in LoadContent.
            metaballTarg = new RenderTarget2D(GraphicsDevice,
                screenW / 1, screenH / 1, false, format,
                pp.DepthStencilFormat, pp.MultiSampleCount,
                RenderTargetUsage.DiscardContents);

            waterParticleTarg = new RenderTarget2D(GraphicsDevice,
                screenW / 1, screenH / 1, false, format,
                pp.DepthStencilFormat, pp.MultiSampleCount,
                RenderTargetUsage.DiscardContents);

            backlight_pos.Y = 1.0f;
            // Source rectangles in the tile sheet: a single pixel at the origin, a 16x16 droplet
            // in the second row and a 16x16 rock in the third.
            pixelRect = new Rectangle(0,0,1,1);
            dropletRect = new Rectangle(0, 16, 16, 16);
            rockRect = new Rectangle(0, 32, 16, 16);
            IsMouseVisible = true;
            base.Initialize();
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            far_background = Content.Load<Texture2D>("graphics/background1");
            mid_background = Content.Load<Texture2D>("graphics/mid_back1");
            backlight = Content.Load<Texture2D>("graphics/flare1");

            mask_effect = Content.Load<Effect>("shaders/LightMask");
            mask_effect.Parameters["Flare"].SetValue(backlight);
            mask_effect.Parameters["SunSize"].SetValue(light_size);
            mask_effect.Parameters["lightScreenPosition"].SetValue(backlight_pos);

            ray_effect = Content.Load<Effect>("shaders/LightRays");
            ray_effect.Parameters["Density"].SetValue(density);
            ray_effect.Parameters["Decay"].SetValue(decay);
            ray_effect.Parameters["Weight"].SetValue(weight);
            ray_effect.Parameters["Exposure"].SetValue(exposure);
            ray_effect.Parameters["lightScreenPosition"].SetValue(backlight_pos);

            water_effect = Content.Load<Effect>("shaders/waterFX");
            caustic_tex = Content.Load<Texture2D>("graphics/caustic");

            tilesImage = Content.Load<Texture2D>("graphics/tiles1");

            // Created here rather than in Initialize because it needs the loaded tile sheet as
            // well as the targets made earlier.
            water = new Water(GraphicsDevice, quadBatch, metaballTarg, waterParticleTarg, tilesImage, dropletRect, pixelRect);
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // Allows the game to exit
            if (Keyboard.GetState().IsKeyDown(Keys.Escape))
                this.Exit();

            // Shift before polling, so lkb, lgp and lms hold the previous frame's states. On the
            // first frame they are default states.
            lkb = kb;
            lgp = gp;
            lms = ms;
            kb = Keyboard.GetState();
            ms = Mouse.GetState();
            gp = GamePad.GetState(PlayerIndex.One);

            Vector2 mousePos = new Vector2(ms.X, ms.Y);

            water.Update();
            waterDistortAngle += 0.05f;

            if(kb.IsKeyDown(Keys.Right))
                background_pos.X += 1f;
            if (kb.IsKeyDown(Keys.Left))
                background_pos.X -= 1f;

            // Holding a key scales the value by 63/64 (or 64/63) per frame. Holding Q for 64
            // frames multiplies Tension by about 0.365.
            if (kb.IsKeyDown(Keys.Q)) water.Tension *= 63f / 64f;
            if (kb.IsKeyDown(Keys.W)) water.Tension /= 63f / 64f;
            if (kb.IsKeyDown(Keys.A)) water.Dampening *= 63f / 64f;
            if (kb.IsKeyDown(Keys.S)) water.Dampening /= 63f / 64f;
            if (kb.IsKeyDown(Keys.Z)) water.Spread *= 63f / 64f;
            if (kb.IsKeyDown(Keys.X)) water.Spread /= 63f / 64f;
            
            // Fires only on the frame the button goes down, and replaces any rock already in
            // flight. Velocity is the mouse movement since last frame divided by 5, so a move of
            // (20, 10) throws at (4, 2).
            if (lms.LeftButton == ButtonState.Released && ms.LeftButton == ButtonState.Pressed)
            {
                rock = new Rock() { Position = mousePos,
                Velocity = (mousePos - new Vector2(lms.X, lms.Y)) / 5f};
            }

            if (rock != null)
            {
                // Screen Y grows downward, so the rock is at or under the surface when its next Y
                // is at least the water height at its X. Clearing was_not_wet limits each rock to
                // one splash.
                if (rock.was_not_wet && rock.Position.Y + rock.Velocity.Y >= water.GetHeight(rock.Position.X))
                {
                    water.Splash(rock.Position.X, rock.Velocity);
                    rock.was_not_wet = false; 
                }

                rock.Update(water);
                // The rock is removed once it is a full sprite height below the viewport: at 768
                // high, once Y passes 784.
                if (rock.Position.Y > GraphicsDevice.Viewport.Height + rockRect.Height)
                    rock = null;
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            // Water switches to its own targets here, so this runs before this method sets any
            // target.
            water.DrawToRenderTargets();

            // Cleared to transparent so only what water.Draw writes carries colour into the final
            // water pass.
            GraphicsDevice.SetRenderTarget(waterTarget);
            GraphicsDevice.Clear(Color.Transparent);
            water.Draw();

            GraphicsDevice.SetRenderTarget(scene1);
            // The warm clear colour is the sky. The mid layer drawn in black over it leaves a
            // silhouette, and only the sky part lets the light through in the passes that follow.
            GraphicsDevice.Clear(new Color(255, 225, 100, 255));
            // once contents of water target are drawn, it's ok to overwrite with sky stuff...
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap,
                null, null, null, null);

            // The source X is the negated scroll doubled, so the mid layer scrolls twice as fast
            // as the far one. LinearWrap tiles the texture when the offset runs outside it.
            spriteBatch.Draw(mid_background, smallScreenRect, new Rectangle((int)-background_pos.X * 2,
                (int)-background_pos.Y, mid_background.Width,
                mid_background.Height), Color.Black);

            spriteBatch.End();

            GraphicsDevice.SetRenderTarget(scene2);
            // The mask pass reads scene1 and writes scene2. Opaque replaces the target's pixels
            // outright.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearWrap,
                null, null, mask_effect, null);

            spriteBatch.Draw(scene1, new Rectangle(0, 0, scene1.Width, scene1.Height), Color.White);

            spriteBatch.End();

            // The ray pass reads scene2 back into scene1. The two targets swap so that no pass
            // samples the target it is writing to.
            graphics.GraphicsDevice.SetRenderTarget(scene1);
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearWrap,
                null, null, ray_effect, null);

            spriteBatch.Draw(scene2, new Rectangle(0, 0, scene2.Width, scene2.Height), Color.White);

            spriteBatch.End();

            // Full-resolution composite of both background layers and the rock, later used by the
            // water shader as its reflection.
            GraphicsDevice.SetRenderTarget(fullScene1);
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearWrap,
                null, null, null, null);

            spriteBatch.Draw(far_background, screenRect, new Rectangle((int)-background_pos.X,
                (int)-background_pos.Y, far_background.Width,
                far_background.Height), Color.White);

            spriteBatch.Draw(mid_background, screenRect, new Rectangle((int)-background_pos.X * 2,
                (int)-background_pos.Y, mid_background.Width,
                mid_background.Height), Color.White);

            if (rock != null)
                rock.Draw(spriteBatch, tilesImage, rockRect);

            spriteBatch.End();

            // Still on fullScene1. The quarter-size rays are stretched to full screen and added on
            // top, brightening what is already there.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
            spriteBatch.Draw(scene1, screenRect, Color.White);
            spriteBatch.End();

            GraphicsDevice.SetRenderTarget(null);

            water_effect.Parameters["Reflect"].SetValue(fullScene1);
            water_effect.Parameters["Caustic"].SetValue(caustic_tex);
            water_effect.Parameters["angle"].SetValue(waterDistortAngle);
            // Scroll converted to a fraction of screen width: a background_pos.X of -100 gives
            // about 0.098 at 1024 wide.
            water_effect.Parameters["h_scroll"].SetValue(-background_pos.X / screenW);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearWrap,
                null, null, water_effect, null);
            // Opaque blending makes the final frame entirely the output of water_effect, drawn
            // from waterTarget together with the Reflect and Caustic textures.
            spriteBatch.Draw(waterTarget, screenRect, Color.White);
            spriteBatch.End();
            
            base.Draw(gameTime);
        }
    }
}
