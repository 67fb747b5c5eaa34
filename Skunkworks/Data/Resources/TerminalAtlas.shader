// The terminal overlay's shader: plain quads take the vertex colour; glyph quads (uv1.x = 1)
// take the atlas's distance field as alpha.
Shader "TerminalAtlas"
{
    Properties
    {
        _MainTex ("Atlas", 2D) = "white" {}
    }
    SubShader
    {
        Tags { "Queue" = "Transparent" "RenderType" = "Transparent" "IgnoreProjector" = "True" }
        Cull Off
        ZWrite Off
        ZTest Always
        Blend SrcAlpha OneMinusSrcAlpha
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            sampler2D _MainTex;

            struct appdata
            {
                float4 vertex : POSITION;
                float4 color : COLOR;
                float2 uv0 : TEXCOORD0;
                float2 uv1 : TEXCOORD1;
            };

            struct v2f
            {
                float4 position : SV_POSITION;
                float4 color : COLOR;
                float2 uv0 : TEXCOORD0;
                float glyph : TEXCOORD1;
            };

            v2f vert(appdata v)
            {
                v2f o;
                o.position = UnityObjectToClipPos(v.vertex);
                o.color = v.color;
                o.uv0 = v.uv0;
                o.glyph = v.uv1.x;
                return o;
            }

            fixed4 frag(v2f i) : SV_Target
            {
                if (i.glyph < 0.5) return i.color;
                float distance = tex2D(_MainTex, i.uv0).a;
                float edge = fwidth(distance);
                return fixed4(i.color.rgb, i.color.a * smoothstep(0.5 - edge, 0.5 + edge, distance));
            }
            ENDCG
        }
    }
}
