/*
 * Entry point that AutoCAD calls when the assembly loads. It prints the version and command name,
 * then registers a large ribbon button for TK with icons drawn in code. The console host gets
 * neither the ribbon nor modal windows and stops after the message. Ribbon failures are reported
 * on the command line instead of failing the load.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Exception = System.Exception;

namespace CorridorSolids.Civil
{
    public sealed class PluginApp : IExtensionApplication
    {
        public void Initialize()
        {
            // With no document open there is no editor, and the messages are silently skipped.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .MdiActiveDocument?.Editor;
            try
            {
                var v = typeof(PluginApp).Assembly.GetName().Version;
                // ToString(3) prints major.minor.build, e.g. 1.2.3.
                ed?.WriteMessage("\nТела из коридоров " + v.ToString(3)
                    + " загружены. Команда: TK, вкладка PrilaRel");
            }
            catch (Exception) { }
            if (IsConsole()) return; // accoreconsole: ни ленты, ни ShowModalWindow
            try
            {
                RegisterRibbon();
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\nPrilaRel: кнопки на ленте недоступны — " + ex.Message);
            }
        }

        /// <summary>
        /// NoInlining keeps the PrilaRelRibbon references in their own method. If that type fails
        /// to load, the error is raised at this call and caught in Initialize, not when Initialize
        /// itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterRibbon()
        {
            PrilaRel.Shared.Ribbon.PrilaRelRibbon.Register(PrilaRel.Shared.Ribbon.PrilaRelRibbon.Sections.Roads,
                new[]
                {
                    new PrilaRel.Shared.Ribbon.PrilaRelRibbon.ButtonSpec
                    {
                        // Command "TK" must match the command name registered in Commands.
                        Id = "PRILAREL_TK",
                        Text = "Тела из коридоров",
                        Command = "TK",
                        ToolTipTitle = "Тела из коридоров",
                        ToolTip = "Тела и связи коридоров участками с заданным шагом: на слоях по кодам, с объёмом, площадью, пикетажом и базовой линией.",
                        ToolTipExpanded = "Тела строит сам плагин по сечениям коридора на пикетах его частоты — точнее и экономнее по памяти, чем извлечение средствами Civil 3D. Шаг — только границы участков от «круглых» пикетов. Извлечение в текущий чертёж или в новый файл; повторное извлечение заменяет прежние тела коридора.",
                        Image16 = Icon(16), Image32 = Icon(32), Large = true,
                    }
                });
        }

        /// <summary>Значок: три ряда брусков по три, свой цвет в каждом ряду.</summary>
        private static ImageSource Icon(double s)
        {
            // The transparent full-size square fixes the drawing bounds at s×s; without it the
            // image would shrink to the bars' extent. Column m starts at s·(0.06+0.31m) with width
            // 0.27s, so s=16 gives x = 0.96, 5.92 and 10.88, each 4.32 wide. Rows at 0.22, 0.42
            // and 0.62 with height 0.18 leave a 0.02 gap between rows.
            var g = new DrawingGroup();
            g.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new Rect(0, 0, s, s))));
            var cols = new[]
            {
                Color.FromRgb(0x3a, 0x3f, 0x47),
                Color.FromRgb(0xc9, 0xa3, 0x6a),
                Color.FromRgb(0x8c, 0x7b, 0x65),
            };
            double[] tops = { 0.22, 0.42, 0.62 };
            double[] hs = { 0.18, 0.18, 0.18 };
            for (int k = 0; k < 3; k++)
                for (int m = 0; m < 3; m++)
                {
                    var brush = new SolidColorBrush(cols[k]);
                    g.Children.Add(new GeometryDrawing(brush, null,
                        new RectangleGeometry(new Rect(s * (0.06 + m * 0.31), s * tops[k],
                            s * 0.27, s * hs[k]))));
                }
            var img = new DrawingImage(g);
            // A frozen image is immutable and can be shared across threads.
            img.Freeze();
            return img;
        }

        internal static bool IsConsole()
        {
            try
            {
                // Matches the console host by process-name prefix, ignoring case.
                return Process.GetCurrentProcess().ProcessName
                    .StartsWith("accoreconsole", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; } // нет прав прочитать имя процесса
        }

        public void Terminate() { }
    }
}
