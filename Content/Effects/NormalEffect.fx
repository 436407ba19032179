// Stand-in shader (the renderer is not rebuilt): draws the sprite's texture times its colour.
sampler2D SpriteSampler : register(s0);

float4 SpritePS(float4 position : SV_POSITION, float4 color : COLOR0, float2 texCoord : TEXCOORD0) : COLOR0
{
    return tex2D(SpriteSampler, texCoord) * color;
}

technique Sprite
{
    pass P0
    {
        PixelShader = compile ps_3_0 SpritePS();
    }
}
