// Stand-in shader (the renderer is not rebuilt): draws the light's texture times its colour.
// The parameters the renderer sets are read in a way that leaves the result all but unchanged.
sampler2D SpriteSampler : register(s0);
texture NormalMap;
sampler2D NormalSampler = sampler_state { Texture = <NormalMap>; };
texture DiffuseMap;
sampler2D DiffuseSampler = sampler_state { Texture = <DiffuseMap>; };
float3 WorldToScreenData;
float ScaleMax;

float4 LightPS(float4 position : SV_POSITION, float4 color : COLOR0, float2 texCoord : TEXCOORD0) : COLOR0
{
    float unused = tex2D(NormalSampler, texCoord).a * tex2D(DiffuseSampler, texCoord).a + WorldToScreenData.x + ScaleMax;
    return tex2D(SpriteSampler, texCoord) * color + frac(unused) * 0.000001;
}

technique Light { pass P0 { PixelShader = compile ps_3_0 LightPS(); } }
