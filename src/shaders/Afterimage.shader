// The afterimage shader, packed into Afterimages.shaderbundle. Unlit and transparent: the gradient
// (_MainTex) is sampled along the fade, tinted by the character's own texture, and alpha follows
// (1 - _FadeProgress) to the power _FadeSpeed. The plugin sets every property marked
// [HideInInspector]; the others appear in the config file under "Shader: Afterimage/Default".
Shader "Afterimage/Default"
{
    Properties
    {
        [HideInInspector] _MainTex ("Gradient", 2D) = "white" {}
        [HideInInspector] _CharacterTex ("Character Texture", 2D) = "white" {}
        [HideInInspector] _FadeProgress ("Fade Progress", Range(0, 1)) = 0
        [HideInInspector] _FadeSpeed ("Fade Speed", Float) = 1
        [HDR] _TintColor ("Tint", Color) = (1, 1, 1, 1)
        _Opacity ("Opacity", Range(0, 1)) = 0.6
    }

    SubShader
    {
        Tags { "Queue" = "Transparent" "RenderType" = "Transparent" "IgnoreProjector" = "True" }
        Blend SrcAlpha OneMinusSrcAlpha
        ZWrite Off

        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            sampler2D _MainTex;
            sampler2D _CharacterTex;
            float4 _CharacterTex_ST;
            float _FadeProgress;
            float _FadeSpeed;
            float4 _TintColor;
            float _Opacity;

            struct appdata
            {
                float4 vertex : POSITION;
                float2 uv : TEXCOORD0;
            };

            struct v2f
            {
                float4 pos : SV_POSITION;
                float2 uv : TEXCOORD0;
            };

            v2f vert (appdata v)
            {
                v2f o;
                o.pos = UnityObjectToClipPos(v.vertex);
                o.uv = TRANSFORM_TEX(v.uv, _CharacterTex);
                return o;
            }

            fixed4 frag (v2f i) : SV_Target
            {
                float4 col = tex2D(_MainTex, float2(_FadeProgress, 0.5)) * tex2D(_CharacterTex, i.uv) * _TintColor;
                col.a *= _Opacity * pow(saturate(1 - _FadeProgress), _FadeSpeed);
                return col;
            }
            ENDCG
        }
    }
}
