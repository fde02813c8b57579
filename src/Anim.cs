/*
 * Provides the app's shared WPF motion effects and a rotatable 3D dumbbell icon. Page entry,
 * count-up numbers, pops, glows, hover lifts and navigation entrances each attach animations or
 * timers to the element passed in and return at once. Most effects assign a fresh RenderTransform,
 * so the last effect applied to an element decides its transform. The dumbbell builds its meshes
 * from Prism, wires up its own idle animations and mouse dragging, and returns a ready host
 * element. IdleIcons and BounceIcon find nav icons through Descendants; BounceIcon animates the
 * icon's parent so it does not clash with the idle transforms on the icon itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ValtaLin;

/// <summary>
/// حركات موحّدة للواجهة — صيغة واحدة متكررة بدل رسوم عشوائية.
/// </summary>
public static class Anim
{
    /// <summary>
    /// Shared decelerating ease used for most slides and fades, so all effects settle the same way.
    /// </summary>
    private static readonly IEasingFunction Out = new CubicEase { EasingMode = EasingMode.EaseOut };
    /// <summary>
    /// Ease that overshoots slightly past the target and settles back; an amplitude of 0.45 keeps
    /// the overshoot small.
    /// </summary>
    private static readonly IEasingFunction Back = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.45 };

    /// <summary>فتح الصفحة: صعود متدرّج + بطاقات تدخل واحدة تلو الأخرى.</summary>
    public static void PageIn(FrameworkElement el)
    {
        // The page starts 24 px low and rises while fading in: opacity takes 260 ms and the slide
        // takes 380 ms, so the page is fully visible before it stops moving.
        var t = new TranslateTransform(0, 24);
        el.RenderTransform = t;
        el.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = Out });
        t.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(380)) { EasingFunction = Out });
        // Only the first 14 card borders found depth-first are staggered, 45 ms apart, so the last
        // one starts at 13 × 45 = 585 ms. Only elements already in the visual tree are found.
        int i = 0;
        foreach (var c in Descendants<Border>(el).Where(b => b.Style is { } s && IsCardStyle(s)).Take(14))
            StaggerIn(c, i++ * 45);
    }
    private static bool IsCardStyle(Style s)
    {
        // مطابقة بالمرجع: أي نمط مشتق من نمط البطاقة يُعدّ بطاقة.
        var cardStyle = Application.Current.TryFindResource("Card");
        // Walks the BasedOn chain, so a style derived from the card style also counts as a card.
        // If the resource is missing, cardStyle is null, b is never null inside the loop, and
        // nothing matches.
        for (Style? b = s; b != null; b = b.BasedOn) if (ReferenceEquals(b, cardStyle)) return true;
        return false;
    }
    private static void StaggerIn(FrameworkElement el, int delayMs)
    {
        var t = new TranslateTransform(0, 16);
        el.RenderTransform = t;
        // Opacity is set to 0 before the delayed animation starts. During BeginTime the base value
        // shows, so without this line the card would be visible until its delay ran out.
        el.Opacity = 0;
        var begin = TimeSpan.FromMilliseconds(delayMs);
        el.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)) { BeginTime = begin, EasingFunction = Out });
        t.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(420)) { BeginTime = begin, EasingFunction = Out });
    }

    /// <summary>عداد صاعد يتدرّج إلى الرقم المستهدف.</summary>
    public static void CountUp(TextBlock tb, decimal target, string format = "N0", string suffix = "")
    {
        // Wall-clock time drives progress, so the count reaches the target after 700 ms even if
        // ticks arrive late or are skipped.
        DateTime start = DateTime.Now;
        TimeSpan dur = TimeSpan.FromMilliseconds(700);
        var timer = new DispatcherTimer(DispatcherPriority.Render)
            { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            // Dividing two TimeSpans gives a double fraction, which is capped at 1.
            double p = Math.Min(1.0, (DateTime.Now - start) / dur);
            // Example: halfway through, p = 0.5, so e = 1 − 0.5³ = 0.875, and a target of 1000
            // shows "875".
            double e = 1 - Math.Pow(1 - p, 3);                       // easeOutCubic
            tb.Text = (target * (decimal)e).ToString(format) + suffix;
            // Stopping only after p reaches 1 makes sure the last text written is exactly the
            // target value with its suffix.
            if (p >= 1) timer.Stop();
        };
        timer.Start();
    }

    /// <summary>تضخيم واحد عند ظهور عنصر جديد.</summary>
    public static void Pop(FrameworkElement el)
    {
        // A centred origin makes the scale grow from the middle instead of the top-left corner.
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        var s = new ScaleTransform(0.85, 0.85);
        el.RenderTransform = s;
        // One animation instance drives both ScaleX and ScaleY so the element stays in proportion.
        // The Back ease briefly goes above 1 before settling.
        var a = new DoubleAnimation(0.85, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = Back };
        s.BeginAnimation(ScaleTransform.ScaleXProperty, a);
        s.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        // The fade lasts 220 ms, shorter than the 420 ms scale, so the element is opaque while it
        // is still settling.
        el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(220)));
    }

    /// <summary>نبضة هالة متكرّرة بلون مخصّص.</summary>
    public static void Pulse(Border b, Color color)
    {
        // With ShadowDepth 0 the shadow sits directly behind the border and shows as an even glow
        // on all sides.
        var fx = new DropShadowEffect { Color = color, ShadowDepth = 0, BlurRadius = 8, Opacity = 0.7 };
        b.Effect = fx;
        // The blur grows from 8 to 30 over 1.4 s and then reverses, so one full pulse takes 2.8 s
        // and repeats forever.
        fx.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(8, 30, TimeSpan.FromSeconds(1.4))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new SineEase()
        });
    }

    /// <summary>بطاقة تطفو لفوق قليلاً عند الحوم.</summary>
    public static void HoverLift(FrameworkElement el)
    {
        // Each enter or leave starts a new animation from the current offset, so a quick exit
        // reverses the lift smoothly from wherever it is.
        el.MouseEnter += (_, _) => Lift(el, -5);
        el.MouseLeave += (_, _) => Lift(el, 0);
        el.Cursor = System.Windows.Input.Cursors.Hand;
    }
    private static void Lift(FrameworkElement el, double y)
    {
        // An existing TranslateTransform, such as one left by StaggerIn, is reused. Any other
        // transform, for example Pop's ScaleTransform, is replaced.
        if (el.RenderTransform is not TranslateTransform tt) el.RenderTransform = tt = new TranslateTransform();
        // The animation has no From value, so it starts from the current animated Y and moves to
        // the target.
        tt.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(y, TimeSpan.FromMilliseconds(180)) { EasingFunction = Out });
    }

    /// <summary>كل عناصر النوع المطلوب في الشجرة المرئية تحت الجذر.</summary>
    public static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        // Depth-first, pre-order and lazy. The root itself is never yielded, matches nested inside
        // other matches are yielded too, and only the visual tree is searched, not the logical
        // tree.
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T t) yield return t;
            foreach (var d in Descendants<T>(child)) yield return d;
        }
    }

/// <summary>منشور/أسطوانة على المحور X: جوانب + غطاءان طرفيان.</summary>
private static MeshGeometry3D Prism(double r, double length, int sides, double x, bool smooth)
{
    var m = new MeshGeometry3D();
    double x0 = x - length / 2, x1 = x + length / 2;
    // Hexagons are turned by 30° so that a flat face, not a corner, lines up with the angle-zero
    // direction.
    double off = sides == 6 ? Math.PI / 6 : 0;
    // P puts a point on the circle of radius r in the YZ plane at axial position cx. N gives the
    // outward radial normal for the same angle.
    Point3D P(double cx, double a) => new(cx, r * Math.Cos(a + off), r * Math.Sin(a + off));
    Vector3D N(double a) => new(0, Math.Cos(a + off), Math.Sin(a + off));
    for (int i = 0; i < sides; i++)
    {
        double a0 = 2 * Math.PI * i / sides, a1 = 2 * Math.PI * (i + 1) / sides;
        int b = m.Positions.Count;
        m.Positions.Add(P(x0, a0)); m.Positions.Add(P(x1, a0));
        m.Positions.Add(P(x0, a1)); m.Positions.Add(P(x1, a1));
        // Smooth mode gives each edge its own radial normal, so light blends across faces and the
        // shape reads as a cylinder.
        if (smooth) { m.Normals.Add(N(a0)); m.Normals.Add(N(a0)); m.Normals.Add(N(a1)); m.Normals.Add(N(a1)); }
        else
        {
            // Flat mode gives all four corners one normal at the face's middle angle, so each side
            // of a hexagon lights as a single flat panel.
            var nn = new Vector3D(0, Math.Cos((a0 + a1) / 2 + off), Math.Sin((a0 + a1) / 2 + off));
            for (int k = 0; k < 4; k++) m.Normals.Add(nn);
        }
        // Each side quad is split into two triangles. The order (b, b+2, b+1) and (b+1, b+2, b+3)
        // keeps the front faces pointing outward.
        m.TriangleIndices.Add(b); m.TriangleIndices.Add(b + 2); m.TriangleIndices.Add(b + 1);
        m.TriangleIndices.Add(b + 1); m.TriangleIndices.Add(b + 2); m.TriangleIndices.Add(b + 3);
    }
    // One cap is built at each end. The sign sets the direction of the cap's normal along X.
    foreach (var (cx, sign) in new[] { (x0, -1.0), (x1, 1.0) })
    {
        int b = m.Positions.Count;
        m.Positions.Add(new Point3D(cx, 0, 0)); m.Normals.Add(new Vector3D(sign, 0, 0));
        // The loop runs to i == sides, so the first rim point is repeated and the fan closes
        // without wrapping the index.
        for (int i = 0; i <= sides; i++)
        {
            m.Positions.Add(P(cx, 2 * Math.PI * i / sides));
            m.Normals.Add(new Vector3D(sign, 0, 0));
        }
        for (int i = 1; i <= sides; i++)
        {
            // The winding is flipped on the negative end so both caps face away from the prism and
            // are not culled from outside.
            if (sign > 0)
            { m.TriangleIndices.Add(b); m.TriangleIndices.Add(b + i); m.TriangleIndices.Add(b + i + 1); }
            else
            { m.TriangleIndices.Add(b); m.TriangleIndices.Add(b + i + 1); m.TriangleIndices.Add(b + i); }
        }
    }
    // Freezing makes the mesh immutable, which lets WPF share and render it more cheaply.
    m.Freeze();
    return m;
}
    /// <summary>أيقونة 3D حقيقية — دامبل معدني لامع يدور ببطء.</summary>
    /// <remarks>قضيب + حلقات تحزيز + أطواق + أقراص سداسية وحلقتان زرقاوان، في مسرح ثلاثي الأبعاد
    /// (كاميرا منظورية، إضاءة موجّهة، ظل أرضي). خمول دائم: دوران بطيء + عوامة + تنفّس للظل.
    /// سحب بالفأرة = لفّ يدوي مع قصور ذاتي عند الإفلات، ثم يعود الدوران البطيء.</remarks>
    public static FrameworkElement Dumbbell3D(double size = 220)
    {
        // Each material stacks a diffuse colour with a specular highlight. A higher power gives a
        // tighter, sharper shine, so steel (120) looks glossier than iron (12).
        Material Mat(Color diffuse, Color spec, double power)
        {
            var mg = new MaterialGroup();
            mg.Children.Add(new DiffuseMaterial(new SolidColorBrush(diffuse)));
            mg.Children.Add(new SpecularMaterial(new SolidColorBrush(spec), power));
            return mg;
        }

        var iron = Mat(Color.FromRgb(0x1A, 0x1B, 0x1F), Color.FromRgb(0x50, 0x52, 0x5C), 12);
        var ironLite = Mat(Color.FromRgb(0x26, 0x28, 0x2E), Color.FromRgb(0x60, 0x62, 0x6C), 14);
        var steel = Mat(Color.FromRgb(0xB8, 0xBE, 0xCC), Colors.White, 120);
        var steelDim = Mat(Color.FromRgb(0x7A, 0x80, 0x90), Colors.White, 80);
        var gem = Mat(Color.FromRgb(0x3D, 0x6B, 0xFF), Colors.White, 70);

        var world = new Model3DGroup();
        // ── القضيب + حلقات التحزيز + الأطواق + الأقراص السداسية وحلقتان زرقاوان ──
        world.Children.Add(new GeometryModel3D(Prism(0.13, 1.5, 40, 0, true), steel));
        // The bound of 0.481 allows for floating-point drift from repeated += 0.08, so the ring at
        // 0.48 is still included. That gives 13 rings.
        for (double x = -0.48; x <= 0.481; x += 0.08)
            world.Children.Add(new GeometryModel3D(Prism(0.142, 0.035, 40, x, true), steelDim));
        foreach (double s in new[] { -1, 1 })
        {
            world.Children.Add(new GeometryModel3D(Prism(0.20, 0.08, 40, s * 0.72, true), steel));
            // The two hex plates differ in size: the inner one is narrower but 0.04 longer, so its
            // lighter caps stick out past the outer plate's faces.
            world.Children.Add(new GeometryModel3D(Prism(0.66, 0.50, 6, s * 1.03, false), iron));
            world.Children.Add(new GeometryModel3D(Prism(0.60, 0.54, 6, s * 1.03, false), ironLite));
            // These concentric cylinders get thinner but longer (0.56, 0.58, 0.60), so each one
            // shows as a separate ring on the plate's end face.
            world.Children.Add(new GeometryModel3D(Prism(0.30, 0.56, 40, s * 1.03, true), steel));
            world.Children.Add(new GeometryModel3D(Prism(0.20, 0.58, 40, s * 1.03, true), gem));
            world.Children.Add(new GeometryModel3D(Prism(0.12, 0.60, 40, s * 1.03, true), steel));
        }

        var spin = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
        var bob = new TranslateTransform3D();
        var group = new Transform3DGroup();
        // Transform3DGroup applies its children in order: a fixed Z tilt, then the animated spin
        // about Y, then a fixed X tilt toward the camera, then the vertical bob.
        group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -14)));
        group.Children.Add(new RotateTransform3D(spin));
        group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 14)));
        group.Children.Add(bob);
        world.Transform = group;
        // خمول: دوران بطيء + عوامة هادئة.
        spin.BeginAnimation(AxisAngleRotation3D.AngleProperty,
            new DoubleAnimation(0, 360, TimeSpan.FromSeconds(10)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        // The bob rises from −0.06 to 0.08 over 2.2 s and reverses. The shadow uses the same
        // period, so the two move in step.
        bob.BeginAnimation(TranslateTransform3D.OffsetYProperty, new DoubleAnimation(-0.06, 0.08, TimeSpan.FromSeconds(2.2))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new SineEase()
        });

        // The lights share a group with the model but not its transform, so they stay fixed while
        // the dumbbell turns and highlights slide across it.
        var lightsGroup = new Model3DGroup();
        lightsGroup.Children.Add(new AmbientLight(Color.FromRgb(0x38, 0x3A, 0x48)));
        lightsGroup.Children.Add(new DirectionalLight(Color.FromRgb(0xFF, 0xFF, 0xFF), new Vector3D(-0.6, -1, -1.4)));
        lightsGroup.Children.Add(new DirectionalLight(Color.FromRgb(0x70, 0x90, 0xFF), new Vector3D(1.2, 0.3, -0.6)));
        lightsGroup.Children.Add(new DirectionalLight(Color.FromRgb(0x60, 0x48, 0x40), new Vector3D(0, 1, -0.5)));
        lightsGroup.Children.Add(world);

        var vp = new Viewport3D
        {
            Width = size,
            Height = size * 0.8,
            IsHitTestVisible = false,                              // السحب على اللوحة — لا العنصر الثلاثي الأبعاد
            ClipToBounds = false,
            Camera = new PerspectiveCamera(
                new Point3D(0, 0.2, 5.4),
                new Vector3D(0, -0.04, -1),
                new Vector3D(0, 1, 0),
                42)
        };
        // The viewport is 0.8 × size tall inside a host that is 0.9 × size tall, which leaves room
        // for the shadow beneath it.
        vp.Children.Add(new ModelVisual3D { Content = lightsGroup });

        // ظل أرضي ناعم — تدرّج شعاعي يتنفّس ببطء
        var shadow = new Ellipse
        {
            Width = size * 0.62,
            Height = size * 0.08,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The radial gradient fades from semi-opaque black at the centre to fully transparent at
        // the rim, which softens the ellipse's edge.
        shadow.Fill = new RadialGradientBrush(Color.FromArgb(0x90, 0, 0, 0), Color.FromArgb(0x00, 0, 0, 0));
        shadow.Margin = new Thickness(0, 0, 0, size * 0.04);
        shadow.RenderTransformOrigin = new Point(0.5, 0.5);
        shadow.RenderTransform = new ScaleTransform(1, 1);
        // The shadow narrows from 1.06 to 0.88 while the model rises, so it shrinks as the model
        // moves away from the floor.
        shadow.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.06, 0.88, TimeSpan.FromSeconds(2.2))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new SineEase()
        });

        var host = new Grid
        {
            Width = size,
            Height = size * 0.9,
            Background = Brushes.Transparent,                     // خلفية شفافة تلتقط السحب
            Cursor = System.Windows.Input.Cursors.SizeWE,
            ToolTip = "اسحب عشان تلفّه"
        };
        // The shadow is added before the viewport, so it draws underneath the model.
        host.Children.Add(shadow);
        host.Children.Add(vp);

        // السحب: دوران المجسّم يتبع حركة الفأرة أفقياً مباشرة؛
        //        الإفلات يعطي المشهد اندفاعاً يتباطأ تدريجياً ثم يعود الدوران البطيء.
        Point? last = null;
        double velocity = 0;    // درجات لكل حركة فأرة

        // Removing the animation returns Angle to its base value. That is why callers store the
        // visible angle first.
        void Halt() => spin.BeginAnimation(AxisAngleRotation3D.AngleProperty, null);
        void Resume(double from)
        {
            // Starting from the given angle means the idle spin carries on from the coast's end
            // without a jump.
            spin.BeginAnimation(AxisAngleRotation3D.AngleProperty,
                new DoubleAnimation(from, from + 360, TimeSpan.FromSeconds(10)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        }

        host.MouseLeftButtonDown += (_, e) =>
        {
            // Handled so a window's drag handler doesn't move the window instead.
            e.Handled = true;
            // إيقاف الخمول مع تثبيت الزاوية الظاهرة حالياً.
            double angle = spin.Angle;
            // Reading Angle before Halt captures the animated pose. Writing it back makes that
            // pose the new base value, so the model does not snap back to 0.
            Halt(); spin.Angle = angle;
            last = e.GetPosition(host);
            velocity = 0;
            // Capturing the mouse keeps move and release events arriving even when the pointer
            // leaves the host.
            host.CaptureMouse();
        };
        host.MouseMove += (_, e) =>
        {
            // Moves are ignored unless a drag started on the host.
            if (last is not { } l) return;
            var p = e.GetPosition(host);
            // In right-to-left layouts, X coordinates are mirrored. Negating dx makes a rightward
            // drag turn the model the same way in both directions.
            double dx = (p.X - l.X) * (host.FlowDirection == System.Windows.FlowDirection.RightToLeft ? -1 : 1);
            // Each pixel of movement turns the model 1.2°; a 10 px move gives 12°. Only the latest
            // move is kept for the coast.
            velocity = dx * 1.2;
            spin.Angle += velocity;
            last = p;
        };
        host.MouseLeftButtonUp += (_, b) =>
        {
                // A release without a matching press on the host is ignored.
                if (last == null) return;
                last = null; host.ReleaseMouseCapture();
                // The coast distance is 18 times the last move's velocity. For example, a velocity
                // of 12° gives 216° over 12 × 40 = 480 ms.
                double end = spin.Angle + velocity * 18;
                var stop = new DoubleAnimation(spin.Angle, end,
                        TimeSpan.FromMilliseconds(Math.Clamp(Math.Abs(velocity) * 40, 150, 900))) { EasingFunction = Out };
                stop.Completed += (_, _) => Resume(end);
                spin.BeginAnimation(AxisAngleRotation3D.AngleProperty, stop);
        };
        return host;
    }

    /// <summary>دخول أزرار التنقل واحداً تلو الآخر من الجانب + انزياح خفيف عند الحوم.</summary>
    public static void AnimateNav(ItemsControl nav)
    {
        int i = 0;
        foreach (var item in nav.Items.OfType<FrameworkElement>())
        {
            var t = new TranslateTransform(-40, 0);
            item.RenderTransform = t;
            item.Opacity = 0;
            // Items enter 40 ms apart after an initial 120 ms, so the third item starts at 200 ms.
            var begin = TimeSpan.FromMilliseconds(120 + i++ * 40);
            item.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, item.IsEnabled ? 1 : 0.7, TimeSpan.FromMilliseconds(300)) { BeginTime = begin });
            t.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-40, 0, TimeSpan.FromMilliseconds(450)) { BeginTime = begin, EasingFunction = Back });
            // Disabled items get the entrance animation but no hover handlers.
            if (!item.IsEnabled) continue;
            // The hover nudges the item 6 px left and back. It reuses the same transform as the
            // entrance, so hovering during the entrance takes over that animation.
            item.MouseEnter += (_, _) => t.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-6, TimeSpan.FromMilliseconds(160)) { EasingFunction = Out });
            item.MouseLeave += (_, _) => t.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(200)) { EasingFunction = Out });
        }
    }

    // ═══════════════════════════════════════════════════════
    //  أيقونة تنبض بشكل "خمول" مختلف لكل زر تنقّل
    // ═══════════════════════════════════════════════════════

    /// <summary>
    /// أيقونة "خاملة" لكل زر تنقّل — لكل مفتاح أسلوب حركة فريد (نبض، اهتزاز،
    /// دوران، وميض...) بدل إشارة مشتركة واحدة. <paramref name="nav"/>: قائمة التنقل.
    /// </summary>
    public static void IdleIcons(ItemsControl nav)
    {
        // Only items that are FrameworkElements, carry a string Tag, and contain a SymbolIcon get
        // an idle motion.
        foreach (var item in nav.Items.OfType<FrameworkElement>())
        {
            if (item.Tag is not string tag) continue;
            var icon = Descendants<Wpf.Ui.Controls.SymbolIcon>(item).FirstOrDefault();
            if (icon == null) continue;

            icon.RenderTransformOrigin = new Point(0.5, 0.5);
            var scale = new ScaleTransform(1, 1);
            var rotate = new RotateTransform(0);
            var translate = new TranslateTransform();
            // The group's order (scale, rotate, translate) is what the property paths below use as
            // Children[0], [1] and [2].
            icon.RenderTransform = new TransformGroup { Children = { scale, rotate, translate } };

            var sb = new Storyboard { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };

            // Builds one repeating key-frame track on the given property path. Each frame eases
            // into its value with a sine curve, and a track's last frame at its total time holds
            // the rest pose.
            void AddKey(DependencyObject target, string prop, double total, params (double at, double value)[] frames)
            {
                // The duration is set to the full cycle, so motion happens in the first part and
                // the icon rests until the cycle repeats.
                var da = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(total) };
                foreach (var (at, value) in frames)
                    da.KeyFrames.Add(new EasingDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(at)), new SineEase()));
                Storyboard.SetTarget(da, target);
                Storyboard.SetTargetProperty(da, new PropertyPath(prop));
                sb.Children.Add(da);
            }

            switch (tag)
            {
                case "inbody":    // نبض
                    foreach (var prop in new[] { "RenderTransform.Children[0].ScaleX", "RenderTransform.Children[0].ScaleY" })
                        AddKey(icon, prop, 1.2, (0, 1), (0.10, 1.28), (0.20, 1), (0.32, 1.18), (0.45, 1), (1.2, 1));
                    break;
                case "alerts":    // اهتزاز
                    // Example: the shake swings 18°, −16°, 12° and so on over 0.6 s, then the icon
                    // stays still until 3.5 s, and the storyboard repeats.
                    AddKey(icon, "RenderTransform.Children[1].Angle", 3.5, (0, 0), (0.10, 18), (0.20, -16), (0.30, 12), (0.40, -8), (0.50, 4), (0.60, 0), (3.5, 0));
                    break;
                case "reception": // وميض
                    AddKey(icon, "Opacity", 2.4, (0, 1), (0.15, 0.35), (0.30, 1), (0.45, 0.35), (0.60, 1), (2.4, 1));
                    break;
                case "members":   // نبض ضخّ
                    foreach (var prop in new[] { "RenderTransform.Children[0].ScaleX", "RenderTransform.Children[0].ScaleY" })
                        AddKey(icon, prop, 3.0, (0, 1), (1.5, 1.12), (3.0, 1));
                    break;
                case "bulk":      // نبض + اهتزاز خفيف
                    foreach (var prop in new[] { "RenderTransform.Children[0].ScaleX", "RenderTransform.Children[0].ScaleY" })
                        AddKey(icon, prop, 2.8, (0, 1), (0.12, 1.22), (0.24, 1), (0.36, 1.15), (0.5, 1), (2.8, 1));
                    AddKey(icon, "RenderTransform.Children[1].Angle", 2.8, (0, 0), (0.12, -10), (0.36, -6), (0.5, 0), (2.8, 0));
                    break;
                case "invites":   // تهزّ بتّة
                    AddKey(icon, "RenderTransform.Children[1].Angle", 4.0, (0, 0), (0.15, -14), (0.30, 10), (0.45, -6), (0.6, 0), (4.0, 0));
                    break;
                case "meal":      // اهتزاز
                    AddKey(icon, "RenderTransform.Children[1].Angle", 3.0, (0, 0), (0.25, -18), (0.5, 0), (0.75, -18), (1.0, 0), (3.0, 0));
                    break;
                case "sales":     // تأرجح أفقي
                    AddKey(icon, "RenderTransform.Children[2].X", 3.2, (0, 0), (0.4, -5), (0.8, 3), (1.1, 0), (3.2, 0));
                    break;
                case "debts":     // اهتزاز عمودي
                    AddKey(icon, "RenderTransform.Children[2].Y", 2.6, (0, 0), (0.3, -4), (0.6, 0), (0.9, -2), (1.2, 0), (2.6, 0));
                    break;
                case "expenses":  // تمدّد أفقي
                    AddKey(icon, "RenderTransform.Children[0].ScaleX", 3.0, (0, 1), (0.25, 1.2), (0.5, 0.92), (0.75, 1), (3.0, 1));
                    break;
                case "reports":   // عمود الأعمدة يتنفّس
                    // The origin is moved to the bottom so the icon stretches up from its baseline
                    // instead of about its centre.
                    icon.RenderTransformOrigin = new Point(0.5, 1);
                    AddKey(icon, "RenderTransform.Children[0].ScaleY", 2.6, (0, 1), (0.35, 0.55), (0.8, 1.15), (1.1, 1), (2.6, 1));
                    break;
                case "sessions":  // طرف الساعة
                    AddKey(icon, "RenderTransform.Children[1].Angle", 4.0, (0, 0), (0.5, -25), (1.0, 0), (4.0, 0));
                    break;
                case "trainers":  // ذهاب/عودة الصافرة
                    AddKey(icon, "RenderTransform.Children[1].Angle", 2.6, (0, 0), (0.35, -28), (0.70, 0), (1.05, -28), (1.4, 0), (2.6, 0));
                    break;
                case "settings":  // ترس — دوران بطيء مستمر
                    // The gear spins with a plain endless animation on the rotate transform
                    // instead of the storyboard.
                    var anim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(6)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
                    rotate.BeginAnimation(RotateTransform.AngleProperty, anim);
                    // The continue skips sb.Begin, so the empty storyboard is never started for
                    // this tag.
                    continue;
            }
            // One storyboard per icon runs every track together and repeats them as a group
            // forever.
            sb.Begin();
        }
    }

    /// <summary>عند تبديل التبويب: الأيقونة تعطي نبضة واحدة واضحة، ثم تعود للخمول.</summary>
    public static void BounceIcon(FrameworkElement item)
    {
        var icon = Descendants<Wpf.Ui.Controls.SymbolIcon>(item).FirstOrDefault();
        // The bounce targets the icon's parent, so the idle transforms on the icon itself are left
        // running.
        if (icon?.Parent is not FrameworkElement el) return;
        el.RenderTransformOrigin = new Point(0.5, 0.5);

        var scale = new ScaleTransform(1, 1);
        var rotate = new RotateTransform(0);
        // Each call replaces the parent's RenderTransform, so repeated bounces restart from a
        // fresh scale.
        el.RenderTransform = new TransformGroup { Children = { scale, rotate } };
        // The scale starts at 12% larger and settles back to 1 with two elastic wobbles over 450
        // ms.
        var up = new DoubleAnimation(1.12, 1, TimeSpan.FromMilliseconds(450)) { EasingFunction = new ElasticEase { Oscillations = 2, Springiness = 5 } };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, up);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, up);
    }
}
