using System.Drawing;
using System.Windows.Forms;
using Telbevan.Core;

namespace Telbevan.App;

/// <summary>
/// A small "Telbevan is starting…" panel shown while the app boots. It runs
/// its own WinForms message loop on a dedicated STA thread, so it never
/// blocks app startup. Close() is safe to call from any thread, at any
/// point, including before the window handle exists.
///
/// Its colours come from the brand registry.
/// </summary>
internal static class Splash
{
    // The lifetime object decides the ordering, not the call order.
    private static readonly SplashLifetime Life = new();

    public static void Show()
    {
        var thread = new Thread(() =>
        {
            try
            {
                var paper = Brand.Color("paper");
                var ink = Brand.Color("ink");
                var line = Brand.Color("line");

                var form = new SplashForm
                {
                    Text = StartupSplash.Title,
                    FormBorderStyle = FormBorderStyle.None,
                    StartPosition = FormStartPosition.Manual,
                    TopMost = true,
                    ShowInTaskbar = false,
                    Width = 340,
                    Height = 96,
                    BackColor = Color.FromArgb(paper.R, paper.G, paper.B),
                };

                // A 1px border in the line colour.
                form.Paint += (_, e) =>
                {
                    using var pen = new Pen(Color.FromArgb(line.R, line.G, line.B));
                    e.Graphics.DrawRectangle(pen, 0, 0, form.Width - 1, form.Height - 1);
                };

                var label = new Label
                {
                    Text = "Telbevan is starting…",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 13f),
                    ForeColor = Color.FromArgb(ink.R, ink.G, ink.B),
                };
                form.Controls.Add(label);

                // Hard cap: whatever happens, the splash disappears.
                var timeout = new System.Windows.Forms.Timer { Interval = 10000 };
                // Closing the form ends Application.Run, which lets this thread finish after at
                // most 10000 ms.
                timeout.Tick += (_, _) => form.Close();
                timeout.Start();

                // Create the window handle up front (form stays hidden until Application.Run).
                _ = form.Handle;

                // Publish receives a closer that marshals Close onto this STA thread through
                // BeginInvoke, so it can be called from any thread. BeginInvoke needs a window
                // handle, which is why the handle is forced just above. If Publish returns false,
                // the form is disposed and no message loop ever starts.
                if (!Life.Publish(() => form.BeginInvoke(form.Close)))
                {
                    form.Dispose();
                    return;
                }

                // A close requested before the form was shown is honoured once it appears.
                form.Shown += (_, _) => { if (Life.CloseWasRequested) { form.Close(); } };

                Application.Run(form);
            }
            catch (Exception)
            {
                // Never let a splash failure take the app down.
            }
        })
        {
            // As a background thread, a splash that is still running never keeps the process alive
            // at exit.
            IsBackground = true,
            Name = "telbevan-splash",
        };
        // WinForms needs a single-threaded apartment, and that can only be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Close() => Life.RequestClose();

    /// <summary>A floating tool window that never takes focus.</summary>
    private sealed class SplashForm : Form
    {
        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // The tool-window style keeps the panel out of Alt+Tab. No-activate keeps focus on
                // the field the user is working in.
                p.ExStyle |= Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE;
                return p;
            }
        }
    }
}
