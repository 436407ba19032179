// Stand-in shader (the renderer is not rebuilt): passes its input through unlit.
// The parameters the renderer sets are read in a way that leaves the result all but unchanged.
sampler2D SpriteSampler : register(s0);
texture NormalMap;
sampler2D NormalSampler = sampler_state { Texture = <NormalMap>; };
float3 WorldToScreenData;
float3 LightPositions[4];
float3 LightColors[4];
float LightAttens[4];

float4 LightingPS(float4 position : SV_POSITION, float4 color : COLOR0, float2 texCoord : TEXCOORD0) : COLOR0
{
    float unused = tex2D(NormalSampler, texCoord).a + WorldToScreenData.x;
    for (int i = 0; i < 4; ++i)
        unused += LightPositions[i].x + LightColors[i].x + LightAttens[i];
    return tex2D(SpriteSampler, texCoord) * color + frac(unused) * 0.000001;
}

technique Lighting { pass P0 { PixelShader = compile ps_3_0 LightingPS(); } }
