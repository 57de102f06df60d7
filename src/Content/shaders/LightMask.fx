// The light's mask: the scene where the flare, centred on the light and scaled by SunSize, falls on it.
texture SpriteTexture;
sampler SceneSampler = sampler_state { Texture = <SpriteTexture>; };
texture Flare;
sampler FlareSampler = sampler_state { Texture = <Flare>; };
float SunSize;
float2 lightScreenPosition;

float4 MaskPS(float4 color : COLOR0, float2 uv : TEXCOORD0) : COLOR0
{
    float2 flareUV = (uv - lightScreenPosition) / SunSize + 0.5;
    if (flareUV.x < 0.0 || flareUV.x > 1.0 || flareUV.y < 0.0 || flareUV.y > 1.0)
        return float4(0.0, 0.0, 0.0, 1.0);
    return float4(tex2D(SceneSampler, uv).rgb * tex2D(FlareSampler, flareUV).rgb, 1.0);
}

technique LightMask { pass Pass1 { PixelShader = compile ps_2_0 MaskPS(); } }
