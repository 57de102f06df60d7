// Shafts: each pixel sums the mask in steps towards the light, each x Weight x a running Decay, x Exposure.
texture SpriteTexture;
sampler MaskSampler = sampler_state { Texture = <SpriteTexture>; };
float Density;
float Decay;
float Weight;
float Exposure;
float2 lightScreenPosition;

float4 RaysPS(float4 color : COLOR0, float2 uv : TEXCOORD0) : COLOR0
{
    float2 delta = (uv - lightScreenPosition) * Density / 32.0;
    float2 sampleUV = uv;
    float illumination = 1.0;
    float3 sum = float3(0.0, 0.0, 0.0);
    for (int i = 0; i < 32; i++)
    {
        sampleUV -= delta;
        sum += tex2D(MaskSampler, sampleUV).rgb * illumination * Weight;
        illumination *= Decay;
    }
    return float4(sum * Exposure, 1.0);
}

technique LightRays { pass Pass1 { PixelShader = compile ps_2_0 RaysPS(); } }
