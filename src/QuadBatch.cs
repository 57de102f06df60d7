using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WaterTest
{
    /// <summary>
    /// Collects quads, four corners in screen pixels each with its own colour, and at End draws them
    /// in one call with its effect and texture into whatever render target is set.
    /// </summary>
    public class QuadBatch
    {
        GraphicsDevice device;
        Effect effect;
        Texture2D texture;
        // The effect is a pixel shader only; SpriteBatch's own effect supplies the vertex stage.
        SpriteEffect spriteEffect;
        List<VertexPositionColorTexture> vertices = new List<VertexPositionColorTexture>();

        public QuadBatch(ContentManager content, GraphicsDevice device, string effectName, string textureName)
        {
            this.device = device;
            effect = content.Load<Effect>(effectName);
            texture = content.Load<Texture2D>(textureName);
            spriteEffect = new SpriteEffect(device);
        }

        public void AddQuad(Vector2 topLeft, Color topLeftColor, Vector2 topRight, Color topRightColor,
            Vector2 bottomRight, Color bottomRightColor, Vector2 bottomLeft, Color bottomLeftColor)
        {
            var tl = new VertexPositionColorTexture(new Vector3(topLeft, 0), topLeftColor, Vector2.Zero);
            var tr = new VertexPositionColorTexture(new Vector3(topRight, 0), topRightColor, Vector2.UnitX);
            var br = new VertexPositionColorTexture(new Vector3(bottomRight, 0), bottomRightColor, Vector2.One);
            var bl = new VertexPositionColorTexture(new Vector3(bottomLeft, 0), bottomLeftColor, Vector2.UnitY);
            vertices.AddRange(new[] { tl, tr, br, tl, br, bl });
        }

        public void End()
        {
            if (vertices.Count == 0)
                return;
            device.BlendState = BlendState.AlphaBlend;
            device.DepthStencilState = DepthStencilState.None;
            device.RasterizerState = RasterizerState.CullNone;
            device.SamplerStates[0] = SamplerState.LinearClamp;
            spriteEffect.CurrentTechnique.Passes[0].Apply();
            effect.CurrentTechnique.Passes[0].Apply();
            device.Textures[0] = texture;
            device.DrawUserPrimitives(PrimitiveType.TriangleList, vertices.ToArray(), 0, vertices.Count / 3);
            vertices.Clear();
        }
    }
}
