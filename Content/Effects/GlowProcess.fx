// Stand-in shader (the renderer is not rebuilt): passes its input through unblurred.
// The parameters the renderer sets are read in a way that leaves the result all but unchanged.
sampler2D SpriteSampler : register(s0);
float TexelWidth;
float TexelHeight;
float Sigma;

float4 HorizontalPS(float4 position : SV_POSITION, float4 color : COLOR0, float2 texCoord : TEXCOORD0) : COLOR0
{
    return tex2D(SpriteSampler, texCoord) * color + frac(TexelWidth * Sigma) * 0.000001;
}

float4 VerticalPS(float4 position : SV_POSITION, float4 color : COLOR0, float2 texCoord : TEXCOORD0) : COLOR0
{
    return tex2D(SpriteSampler, texCoord) * color + frac(TexelHeight * Sigma) * 0.000001;
}

technique Horizontal { pass P0 { PixelShader = compile ps_3_0 HorizontalPS(); } }
technique Vertical { pass P0 { PixelShader = compile ps_3_0 VerticalPS(); } }
