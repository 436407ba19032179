// Stand-in shader (the renderer is not rebuilt): draws the sprite's texture times its colour.
// The parameters the renderer sets are read in a way that leaves the result all but unchanged.
sampler2D SpriteSampler : register(s0);
float2 TextureOffset;
texture SkyMap;
sampler2D SkySampler = sampler_state { Texture = <SkyMap>; };
texture NoiseMap;
sampler2D NoiseSampler = sampler_state { Texture = <NoiseMap>; };

float4 DiffusePS(float4 position : SV_POSITION, float4 color : COLOR0, float2 texCoord : TEXCOORD0) : COLOR0
{
    float keep = tex2D(SkySampler, texCoord + TextureOffset).a;
    return tex2D(SpriteSampler, texCoord) * color + frac(keep) * 0.000001;
}

float4 GlowPS(float4 position : SV_POSITION, float4 color : COLOR0, float2 texCoord : TEXCOORD0) : COLOR0
{
    float keep = tex2D(SkySampler, texCoord + TextureOffset).a * tex2D(NoiseSampler, texCoord).a;
    return tex2D(SpriteSampler, texCoord) * color + frac(keep) * 0.000001;
}

technique Diffuse { pass P0 { PixelShader = compile ps_3_0 DiffusePS(); } }
technique Glow { pass P0 { PixelShader = compile ps_3_0 GlowPS(); } }
