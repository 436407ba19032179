// Stand-in particle shader (the renderer is not rebuilt). Each particle is a quad at its position,
// moved by its velocity (slowing to EndVelocity) and by gravity over its age, sized from StartSize
// to EndSize, turned by RotateSpeed, textured and coloured between MinColor and MaxColor, faded by
// the Gradient texture over its life. World units: 16 x 9 across the screen, y pointing up.
float CurrentTime;
float Duration;
float DurationRandomness;
float2 Gravity;
float EndVelocity;
float4 MinColor;
float4 MaxColor;
float2 RotateSpeed;
float2 StartSize;
float2 EndSize;
texture Texture;
sampler2D TextureSampler = sampler_state { Texture = <Texture>; };
texture Gradient;
sampler2D GradientSampler = sampler_state { Texture = <Gradient>; };

struct VSInput
{
    float2 Corner : POSITION0;
    float2 Position : POSITION1;
    float2 Velocity : NORMAL0;
    float4 Random : COLOR0;
    float Time : TEXCOORD0;
};

struct VSOutput
{
    float4 Position : SV_POSITION;
    float4 Color : COLOR0;
    float3 TexCoordAge : TEXCOORD0;
};

VSOutput ParticleVS(VSInput input)
{
    VSOutput output;
    float age = (CurrentTime - input.Time) * (1 + input.Random.x * DurationRandomness);
    float normalizedAge = saturate(age / Duration);

    float startSpeed = length(input.Velocity);
    float travelled = startSpeed * normalizedAge + startSpeed * (EndVelocity - 1) * normalizedAge * normalizedAge / 2;
    float2 position = input.Position + input.Velocity / max(startSpeed, 0.0001) * travelled * Duration + Gravity * age * normalizedAge;

    float size = lerp(lerp(StartSize.x, StartSize.y, input.Random.y), lerp(EndSize.x, EndSize.y, input.Random.w), normalizedAge);
    float angle = lerp(RotateSpeed.x, RotateSpeed.y, input.Random.w) * age;
    float2x2 turn = float2x2(cos(angle), -sin(angle), sin(angle), cos(angle));
    position += mul(input.Corner, turn) * size;

    output.Position = float4(position.x / 8, position.y / 4.5, 0, 1);
    output.Color = lerp(MinColor, MaxColor, input.Random.z);
    output.TexCoordAge = float3((input.Corner + 1) / 2, normalizedAge);
    return output;
}

float4 ParticlePS(VSOutput input) : COLOR0
{
    float4 fade = tex2D(GradientSampler, float2(input.TexCoordAge.z, 0.5));
    return tex2D(TextureSampler, input.TexCoordAge.xy) * input.Color * fade;
}

technique Particles
{
    pass P0
    {
        VertexShader = compile vs_3_0 ParticleVS();
        PixelShader = compile ps_3_0 ParticlePS();
    }
}
