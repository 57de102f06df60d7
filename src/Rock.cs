using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WaterTest
{
    /// <summary>
    /// The thrown rock: falls under gravity, and the water drags on it once it is below the surface.
    /// </summary>
    public class Rock
    {
        const float Gravity = 0.3f;
        const float WaterDrag = 0.85f;

        public Vector2 Position;
        public Vector2 Velocity;
        // True until the rock's single splash.
        public bool was_not_wet = true;

        public void Update(Water water)
        {
            Velocity.Y += Gravity;
            if (Position.Y > water.GetHeight(Position.X))
                Velocity *= WaterDrag;
            Position += Velocity;
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D texture, Rectangle sourceRect)
        {
            spriteBatch.Draw(texture, Position, sourceRect, Color.White, 0f,
                new Vector2(sourceRect.Width, sourceRect.Height) / 2f, 1f, SpriteEffects.None, 0f);
        }
    }
}
