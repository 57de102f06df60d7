// QuadBatch's effect: the quad's vertex colour times its texture.
texture SpriteTexture;
sampler TextureSampler = sampler_state { Texture = <SpriteTexture>; };

float4 QuadPS(float4 color : COLOR0, float2 uv : TEXCOORD0) : COLOR0
{
    return color * tex2D(TextureSampler, uv);
}

technique Quad { pass Pass1 { PixelShader = compile ps_2_0 QuadPS(); } }
