// A TuzAlul sáv lángjai (ps_2_0, belépési pont: main). Lefordítva: Tuz.ps (lásd README).
// c0 = Ido (másodperc az ablak megnyitása óta), s0 = az elem saját képe.
sampler2D Bemenet : register(s0);
float Ido : register(c0);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 alap = tex2D(Bemenet, uv);
    // lángnyelvek: néhány szinusz összege, a fázisuk az idővel felfelé kúszik
    float n = sin(uv.x * 23.0 + Ido * 2.1) * 0.5
            + sin(uv.x * 57.0 + uv.y * 9.0 + Ido * 3.7) * 0.3
            + sin(uv.x * 9.0 + uv.y * 4.0 + Ido * 1.3) * 0.2;
    float magassag = 0.55 + 0.3 * n;      // a láng teteje az alsó széltől mérve
    float h = 1.0 - uv.y;                  // 0 az alsó szélen, 1 a sáv tetején
    float i = saturate(1.0 - h / magassag);
    i = i * i;
    // #5B107A -> #C364EE -> #DA5BFF, ahogy a láng erősödik
    float3 szin = lerp(float3(0.357, 0.063, 0.478), float3(0.765, 0.392, 0.933), saturate(i * 2.0));
    szin = lerp(szin, float3(0.855, 0.357, 1.0), saturate(i * 2.0 - 1.0));
    // előszorzott alfa: a lángok fölött átlátszó
    return float4(szin * i, i) * alap.a;
}
