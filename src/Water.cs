/*
 * Simulates a water surface as a row of damped springs spaced 8 pixels apart, plus droplets thrown
 * by splashes. Update moves the springs, spreads height differences between neighbours and moves
 * or removes droplets. GetHeight interpolates the surface for callers, and Splash kicks one spring
 * and adds droplets. Drawing needs DrawToRenderTargets first, which leaves particleTarget bound;
 * the caller then sets its own target before Draw fills the body, draws the edge and lays the
 * merged droplets over it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WaterTest
{
    /// <summary>
    /// The water: a row of springs across the screen forming its surface, and the droplets that
    /// splashes throw, drawn as metaballs.
    /// </summary>
    public class Water
    {
        const float SpringSpacing = 8f;
        const int SpreadPasses = 4;
        const float Gravity = 0.3f;
        const float SplashStrength = 6f;
        static readonly Random random = new Random();
        static readonly Color waterColor = new Color(90, 190, 255);

        public float Tension = 0.025f;
        public float Dampening = 0.025f;
        public float Spread = 0.1f;

        GraphicsDevice device;
        QuadBatch quadBatch;
        SpriteBatch spriteBatch;
        AlphaTestEffect alphaTest;
        RenderTarget2D metaballTarget, particleTarget;
        Texture2D particleTexture;
        Rectangle dropletRect, pixelRect;

        float restHeight = Game1.screenH * 0.6f;
        /// <summary>
        /// One spring per 8 pixels plus one, so a width of 1024 gives 129 springs from x 0 to x
        /// 1024.
        /// </summary>
        float[] heights = new float[(int)(Game1.screenW / SpringSpacing) + 1];
        /// <summary>
        /// Pulls hold one value per neighbouring pair, so they are one shorter than heights.
        /// </summary>
        float[] speeds, pulls;
        List<(Vector2 Position, Vector2 Velocity)> droplets = new List<(Vector2 Position, Vector2 Velocity)>();

        public Water(GraphicsDevice device, QuadBatch quadBatch, RenderTarget2D metaballTarget,
            RenderTarget2D particleTarget, Texture2D particleTexture, Rectangle dropletRect, Rectangle pixelRect)
        {
            this.device = device;
            this.quadBatch = quadBatch;
            this.metaballTarget = metaballTarget;
            this.particleTarget = particleTarget;
            this.particleTexture = particleTexture;
            this.dropletRect = dropletRect;
            this.pixelRect = pixelRect;
            spriteBatch = new SpriteBatch(device);
            // Keeps only where the droplets' summed alpha passes the threshold: touching droplets merge.
            alphaTest = new AlphaTestEffect(device)
            {
                AlphaFunction = CompareFunction.Greater,
                ReferenceAlpha = 128,
                VertexColorEnabled = true,
                Projection = Matrix.CreateOrthographicOffCenter(0, Game1.screenW, Game1.screenH, 0, 0, 1)
            };
            // The surface starts flat at the rest height, 60% down the screen.
            Array.Fill(heights, restHeight);
            speeds = new float[heights.Length];
            pulls = new float[heights.Length - 1];
        }

        public void Update()
        {
            for (int i = 0; i < heights.Length; i++)
            {
                // Screen Y grows downward, so a spring below rest has a positive offset and is
                // pushed back up, while the speed term damps it.
                speeds[i] += -Tension * (heights[i] - restHeight) - Dampening * speeds[i];
                heights[i] += speeds[i];
            }
            // Neighbouring springs pull each other by Spread times their height difference, so a wave
            // travels both ways.
            for (int pass = 0; pass < SpreadPasses; pass++)
            {
                // All pulls are computed before any is applied, so each pass reads one snapshot of
                // the heights and the sweep direction gives neither side an advantage.
                for (int i = 0; i < pulls.Length; i++)
                    pulls[i] = Spread * (heights[i + 1] - heights[i]);
                for (int i = 0; i < pulls.Length; i++)
                {
                    // Each pair moves by equal and opposite amounts, so the summed height is
                    // unchanged by spreading.
                    speeds[i] += pulls[i];
                    heights[i] += pulls[i];
                    speeds[i + 1] -= pulls[i];
                    heights[i + 1] -= pulls[i];
                }
            }

            // Walking backwards lets RemoveAt drop a droplet without skipping the next one.
            for (int i = droplets.Count - 1; i >= 0; i--)
            {
                Vector2 velocity = droplets[i].Velocity + new Vector2(0, Gravity);
                Vector2 position = droplets[i].Position + velocity;
                droplets[i] = (position, velocity);
                // Only a falling droplet is absorbed, so droplets starting at the surface and
                // moving up survive their first step.
                bool fellBack = velocity.Y > 0 && position.Y > GetHeight(position.X);
                if (fellBack || position.X < 0 || position.X > Game1.screenW || position.Y > Game1.screenH)
                    droplets.RemoveAt(i);
            }
        }

        // The surface's screen Y at screen x; beyond the screen's sides, the rest height.
        public float GetHeight(float x)
        {
            // Beyond the last spring, heights.Length - 1 spacings from 0, the rest height is
            // returned.
            if (x < 0 || x > (heights.Length - 1) * SpringSpacing)
                return restHeight;
            // The clamp covers x exactly at the right end: with 129 springs and x 1024, index
            // becomes 127 and the fraction 1, giving heights[128].
            int index = Math.Min((int)(x / SpringSpacing), heights.Length - 2);
            return MathHelper.Lerp(heights[index], heights[index + 1], x / SpringSpacing - index);
        }

        // Pushes the spring at x by the fall and throws droplets, more and faster for a faster velocity.
        public void Splash(float x, Vector2 velocity)
        {
            // The nearest spring takes the hit; a splash outside the springs is ignored.
            int index = (int)Math.Round(x / SpringSpacing);
            if (index < 0 || index >= heights.Length)
                return;
            // The kick replaces the spring's speed rather than adding to it.
            speeds[index] = velocity.Y * SplashStrength;
            float speed = velocity.Length();
            // At least four droplets; an impact speed of 10 gives 4 + 20 = 24.
            for (int i = 0; i < 4 + (int)(speed * 2); i++)
            {
                // Angles lie within a quarter turn centred on straight up; the negated sine makes
                // them rise on screen.
                float angle = MathHelper.PiOver2 + (float)(random.NextDouble() - 0.5) * MathHelper.PiOver2;
                // Droplets start within 8 pixels either side of x, at 0.2 to 0.6 of the impact
                // speed.
                droplets.Add((new Vector2(x + (float)(random.NextDouble() - 0.5) * 16f, heights[index]),
                    new Vector2(MathF.Cos(angle), -MathF.Sin(angle)) * speed * (0.2f + 0.4f * (float)random.NextDouble())));
            }
        }

        public void DrawToRenderTargets()
        {
            device.SetRenderTarget(metaballTarget);
            device.Clear(Color.Transparent);
            // Additive blending sums overlapping droplets, so where they touch the total grows.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
            foreach (var droplet in droplets)
                spriteBatch.Draw(particleTexture, droplet.Position, dropletRect, Color.White, 0f,
                    new Vector2(dropletRect.Width, dropletRect.Height) / 2f, 1f, SpriteEffects.None, 0f);
            spriteBatch.End();

            device.SetRenderTarget(particleTarget);
            device.Clear(Color.Transparent);
            // The alpha test cuts the summed image at the threshold, giving blobs with hard edges.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, alphaTest);
            spriteBatch.Draw(metaballTarget, Vector2.Zero, waterColor * 0.8f);
            spriteBatch.End();
        }

        // The water's body, lighter at the surface, its edge, then the droplets.
        public void Draw()
        {
            Color surfaceColor = waterColor * 0.55f;
            Color bottomColor = new Color(10, 50, 140) * 0.85f;
            // One quad per pair of springs, from the surface down to the screen's bottom, its
            // colours fading from surface to bottom.
            for (int i = 0; i < heights.Length - 1; i++)
            {
                float left = i * SpringSpacing, right = left + SpringSpacing;
                quadBatch.AddQuad(new Vector2(left, heights[i]), surfaceColor, new Vector2(right, heights[i + 1]), surfaceColor,
                    new Vector2(right, Game1.screenH), bottomColor, new Vector2(left, Game1.screenH), bottomColor);
            }
            quadBatch.End();

            // The edge: the tile sheet's pixel stretched from each spring to the next.
            spriteBatch.Begin();
            for (int i = 0; i < heights.Length - 1; i++)
            {
                // Each edge sprite is rotated by the segment's angle and stretched along x to its
                // length, two pixels thick.
                Vector2 edge = new Vector2(SpringSpacing, heights[i + 1] - heights[i]);
                spriteBatch.Draw(particleTexture, new Vector2(i * SpringSpacing, heights[i]), pixelRect, surfaceColor,
                    MathF.Atan2(edge.Y, edge.X), Vector2.Zero, new Vector2(edge.Length(), 2f), SpriteEffects.None, 0f);
            }
            // The merged droplets come from particleTarget as filled by DrawToRenderTargets.
            spriteBatch.Draw(particleTarget, Vector2.Zero, Color.White);
            spriteBatch.End();
        }
    }
}
