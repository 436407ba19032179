// Stand-in shader (the renderer is not rebuilt): passes its input through with no rays.
// The parameters the renderer sets are read in a way that leaves the result all but unchanged.
sampler2D SpriteSampler : register(s0);
float TimeInc;
float2 CrepRayDirection;

float4 RaysPS(float4 position : SV_POSITION, float4 color : COLOR0, float2 texCoord : TEXCOORD0) : COLOR0
{
    return tex2D(SpriteSampler, texCoord) * color + frac(TimeInc + CrepRayDirection.x) * 0.000001;
}

technique Rays { pass P0 { PixelShader = compile ps_3_0 RaysPS(); } }
