using System;
using System.Windows;
using System.Windows.Media.Effects;

namespace SeltaNix
{
    /// <summary>
    /// A TuzAlul sáv lángjai: a Tuz.fx pixel shader (lefordítva Tuz.ps), amelyet az Ido mozgat.
    /// </summary>
    public sealed class TuzEffect : ShaderEffect
    {
        // s0: az elem saját képe (implicit bemenet)
        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty("Input", typeof(TuzEffect), 0);

        // c0: másodpercek az ablak megnyitása óta
        public static readonly DependencyProperty IdoProperty =
            DependencyProperty.Register("Ido", typeof(double), typeof(TuzEffect),
                new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

        public TuzEffect()
        {
            PixelShader = new PixelShader { UriSource = new Uri("pack://application:,,,/valroRen;component/Tuz.ps") };
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(IdoProperty);
        }

        public double Ido
        {
            get { return (double)GetValue(IdoProperty); }
            set { SetValue(IdoProperty, value); }
        }
    }
}
