// The scene (Reflect) unchanged where the sprite (the water) is empty, else seen through the water,
// shifted by a wave driven by angle, and lit by the caustics, which scroll with h_scroll.
texture SpriteTexture;
sampler WaterSampler = sampler_state { Texture = <SpriteTexture>; };
texture Reflect;
sampler ReflectSampler = sampler_state { Texture = <Reflect>; };
texture Caustic;
sampler CausticSampler = sampler_state { Texture = <Caustic>; };
float angle;
float h_scroll;

float4 WaterPS(float4 color : COLOR0, float2 uv : TEXCOORD0) : COLOR0
{
    float4 water = tex2D(WaterSampler, uv);
    float2 wave = float2(sin(angle + uv.y * 40.0), cos(angle + uv.x * 30.0)) * 0.005 * water.a;
    float3 scene = tex2D(ReflectSampler, uv + wave).rgb;
    float3 caustic = tex2D(CausticSampler, float2(uv.x + h_scroll, uv.y) + wave * 4.0).rgb;
    return float4(scene * (1.0 - water.a) + water.rgb + caustic * water.a * 0.25, 1.0);
}

technique Water { pass Pass1 { PixelShader = compile ps_2_0 WaterPS(); } }
