/*
 * Drives an animated busy indicator in which a small animal walks back and forth over a painted
 * landscape while the control is visible. Visibility changes start and stop everything. Start
 * takes the one configured scene and has ApplyScene paint colors and sizes from the style records
 * and set the leg timing. Only then does it begin the walk, flip, bob, leg, cloud, glow and wave
 * animations. Stop removes each animation so the parts fall back to their base values, and the
 * _running flag keeps a repeated Start from stacking a second set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ChestnyZnakCli;

public partial class BusyBear : UserControl
{
    /// <summary>
    /// Horizontal offset, in device-independent units, that the animal reaches at the far end of
    /// its walk before turning back.
    /// </summary>
    const double Distance = 146;
    /// <summary>
    /// Set by Start and cleared by Stop, so only the first of repeated visible notifications begins
    /// the animations.
    /// </summary>
    bool _running;

    static readonly AnimalStyle[] Animals =
    {
        new("Енот","#7C838C","#4A5057","#B9C3CD",30,19,6,6,8,8,1.6,8, new[]{0,1,2,4,5,9}),
        new("Дикобраз","#8C6048","#5A3E2D","#FFFFFF",31,17,6,10,14,10,1.3,6.8, new[]{0,1,2,4,5,9}),
        new("Бобёр","#A06A46","#704730","#C3936E",27,19,5,14,7,7,1.8,7.2, new[]{0,1,3,4,8}),
        new("Белка","#B75F2D","#7B3B1B","#E59B65",25,24,4,4,4,5,2,7.8, new[]{1,2,4,7}),
        new("Заяц","#CBB394","#8E765A","#EADFCF",32,14,4,4,5,4,0.8,10.5, new[]{0,1,2,3}),
        new("Белый медведь","#D8E1EA","#AAB6C3","#F2F6FA",29,17,6,10,6,15,1.4,7.1, new[]{0,1,2,4,5,8}),
        new("Бурый медведь","#5B392A","#342018","#8A6048",31,19,7,10,11,6,1.7,7,new[]{0,1,2,4,8,9}),
        new("Лось","#8C6741","#5D432C","#C0A078",34,22,9,11,5,9,1.4,9.2, new[]{1,2,3,6}),
        new("Рысь","#AA7A3C","#765229","#D4B483",34,20,5,6,7,7,1.2,9.8, new[]{1,3,6}),
        new("Фенек","#C9985C","#98713F","#E8C999",30,17,7,9,6,6,1.7,6.9, new[]{0,1,4,5,8,9}),
    };
    /// <summary>
    /// The trailing flags are positional: the eighth argument is Night, then come Water, Desert and
    /// Snow. The third entry passes false,true and so is a water world, while entries without flags
    /// keep all four false.
    /// </summary>
    static readonly WorldStyle[] Worlds =
    {
        new("День","#8ED8FF","#E0F5FF","#9FE6FF","#75D8FF","#EAF9FF","#DDF8FF","#FFF8C0"),
        new("Ночь","#10193D","#263A8C","#4156B8","#243367","#405D9F","#555E9C","#F3F8FF",true),
        new("Озеро","#62CFFF","#D8F6FF","#69C8E8","#2F9FD5","#8ADFFF","#5AC8EF","#FFF8C0",false,true),
        new("Закат","#FF9A72","#FFD2B0","#FFB19D","#FF8A7A","#FFE0D0","#F4C2B8","#FFE083",false,false,true),
        new("Снег","#79C7FF","#E9F6FF","#C8EDFF","#9FDBFF","#FFFFFF","#EAF7FF","#FFF8C0",false,false,false,true),
        new("Пустыня","#63C8FF","#FFE3A3","#F3C875","#E7A84F","#FFD68B","#FFC36E","#FFE7A6"),
        new("Рассвет","#9C8CFF","#FFE4A8","#B8A8E8","#9A8EE8","#FFE2BE","#E9C6B0","#FFD7A8",false,false,true),
        new("Луна","#0F1830","#35527F","#31558A","#2B3658","#718FC3","#8EA0CB","#E9F2FF",false,true,false,true),
        new("Лес","#C9ECFF","#EFFAFF","#98D9C0","#75C9A8","#DDF8FF","#CBEFD8","#FFE08A"),
        new("Грозовая ночь","#1B2140","#32406A","#3C4E78","#2A3053","#5C6A95","#71829F","#DDE9FF"),
    };
    /// <summary>
    /// Only one animal and world pair is listed, so SceneCount is 1 and Start always uses index 0.
    /// </summary>
    static readonly (AnimalStyle Animal,WorldStyle World)[] Scenes = { (Animals[0], Worlds[0]) };
    public static int SceneCount => Scenes.Length;

    public BusyBear()
    {
        InitializeComponent();
        // Becoming visible starts the animations and becoming hidden or collapsed stops them, so
        // callers only need to toggle visibility.
        IsVisibleChanged += (_,_) => { if (IsVisible) Start(); else Stop(); };
    }

    /// <summary>
    /// Collapsed rather than Hidden, so the control also gives up its layout space; the resulting
    /// visibility change then starts or stops the animations.
    /// </summary>
    public void Show(bool visible) => Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>What is being done now, shown as the indicator's tool tip.</summary>
    public void Activity(string text) => ToolTip = text;

    void Start()
    {
        if (_running) return;
        _running = true;
        var scene = Scenes[0];
        var animal = scene.Animal;
        var world = scene.World;
        // Must come before the gait and Swing calls below, which read the _legSeconds it sets.
        ApplyScene(animal, world);
        // Replaces any text set earlier by Activity each time the animation starts.
        ToolTip = animal.Name + " — пересекает: " + world.Name;
        var duration = TimeSpan.FromSeconds(animal.Speed);
        var slide = new DoubleAnimationUsingKeyFrames { Duration = duration, RepeatBehavior = RepeatBehavior.Forever };
        // Key times are fractions of the cycle. With the 8 s Speed of Animals[0], the animal moves
        // from 0 to 146 over 3.68 s and rests until 4 s. It then returns by 7.68 s and rests until
        // 8 s before the loop repeats.
        slide.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
        slide.KeyFrames.Add(new LinearDoubleKeyFrame(Distance, KeyTime.FromPercent(.46)));
        slide.KeyFrames.Add(new LinearDoubleKeyFrame(Distance, KeyTime.FromPercent(.50)));
        slide.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(.96)));
        slide.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
        AnimalMove.BeginAnimation(TranslateTransform.XProperty, slide);
        var flip = new DoubleAnimationUsingKeyFrames { Duration = duration, RepeatBehavior = RepeatBehavior.Forever };
        // Discrete frames mirror the animal at 48% and restore it at 98%, both inside the two
        // rests, so it turns while standing still and faces its direction of travel.
        flip.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromPercent(0)));
        flip.KeyFrames.Add(new DiscreteDoubleKeyFrame(-1, KeyTime.FromPercent(.48)));
        flip.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromPercent(.98)));
        AnimalFlip.BeginAnimation(ScaleTransform.ScaleXProperty, flip);
        // Lifts the animal by Bob units (negative Y) and lowers it back, each half taking
        // _legSeconds, in step with the leg swing.
        var gait = new DoubleAnimation(0, -animal.Bob, TimeSpan.FromSeconds(_legSeconds))
        {
            AutoReverse=true,
            RepeatBehavior=RepeatBehavior.Forever
        };
        AnimalMove.BeginAnimation(TranslateTransform.YProperty, gait);
        // LegBackA and LegFrontB start at the same angle, opposite the other two, so the diagonal
        // pairs alternate.
        Swing(LegBackARot, 22); Swing(LegFrontARot, -22); Swing(LegBackBRot, -22); Swing(LegFrontBRot, 22);
        Cloud.BeginAnimation(Canvas.LeftProperty,new DoubleAnimation(18,88,TimeSpan.FromSeconds(12)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever});
        CelestialGlow.BeginAnimation(OpacityProperty,new DoubleAnimation(.18,.52,TimeSpan.FromSeconds(1.8)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever});
        // Waves move only in water worlds; Stop clears them either way.
        if(world.Water)
        {
            WaveA.BeginAnimation(Canvas.LeftProperty,new DoubleAnimation(-8,8,TimeSpan.FromSeconds(1.6)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever});
            WaveB.BeginAnimation(Canvas.LeftProperty,new DoubleAnimation(7,-7,TimeSpan.FromSeconds(2.1)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever});
        }
    }

    /// <summary>
    /// Recolors and resizes named XAML elements from the two style records and sets _legSeconds for
    /// the animal.
    /// </summary>
    void ApplyScene(AnimalStyle animal, WorldStyle world)
    {
        SkyTop.Color = C(world.SkyA);
        SkyBottom.Color = C(world.SkyB);
        HillBack.Fill = B(world.Back);
        HillFront.Fill = B(world.Front);
        Ground.Fill = B(world.Ground);
        Track.Fill = B(world.Track);
        TrackLine.Stroke = B(world.Desert ? "#E3B65E" : world.Snow ? "#FFFFFF" : "#75D8FF");
        CelestialBody.Fill = CelestialGlow.Fill = B(world.Sun);
        Stars.Visibility = world.Night ? Visibility.Visible : Visibility.Collapsed;
        Cloud.Opacity = world.Night ? .35 : .9;
        Water.Visibility = world.Water ? Visibility.Visible : Visibility.Collapsed;
        Track.Visibility = TrackLine.Visibility = Visibility.Visible;
        // Water worlds use a fixed blue track and line. Other worlds take the track color from the
        // style and the line color from the Desert flag, then the Snow flag.
        Track.Fill = B(world.Water?"#2F91C5":world.Track); TrackLine.Stroke = B(world.Water?"#75D8FF":world.Desert ? "#E3B65E" : world.Snow ? "#FFFFFF" : "#75D8FF");
        // Plants are hidden over water.
        Plants.Visibility = world.Water ? Visibility.Collapsed : Visibility.Visible;
        PlantStemA.Fill = PlantStemB.Fill = B(world.Desert ? "#2F4F35" : "#55B57D");
        PlantTopA.Fill = PlantTopB.Fill = B(world.Desert ? "#7C8B52" : world.Snow ? "#C9F4D1" : "#8AD8A0");
        // Desert plants get tall narrow tops of 7 by 22 instead of 15 by 15 bushes.
        PlantTopA.Width = PlantTopB.Width = world.Desert ? 7 : 15;
        PlantTopA.Height = PlantTopB.Height = world.Desert ? 22 : 15;

        AnimalTorso.Fill = Head.Fill = B(animal.Main);
        EarA.Fill = EarB.Fill = LegBackA.Fill = LegFrontA.Fill = AnimalTail.Fill = B(animal.Dark);
        LegBackB.Fill = LegFrontB.Fill = B(animal.Main);
        Muzzle.Fill = B(animal.Light);
        AnimalTorso.Width = animal.BodyWidth;
        AnimalTorso.Height = animal.BodyHeight;
        EarA.Width = EarB.Width = animal.EarWidth;
        EarA.Height = EarB.Height = animal.EarHeight;
        AnimalTail.Width = animal.TailWidth;
        AnimalTail.Height = animal.TailHeight;
        // Keeps the torso's bottom edge at 29 whatever its height: a BodyHeight of 19 gives a top
        // of 10.
        Canvas.SetTop(AnimalTorso, 29 - animal.BodyHeight);
        // The tail rises with taller bodies but never above 7: a height of 19 gives 13.5, and a
        // height of 24 gives 11.
        Canvas.SetTop(AnimalTail, Math.Max(7, 23 - animal.BodyHeight / 2));
        Canvas.SetLeft(AnimalHead, animal.Name=="Заяц"||animal.Name=="Белка"?24:27);
        // Half-period in seconds for the legs and bob, chosen by name: 0.42 or 0.22 for the two
        // named animals and 0.26 for all others.
        _legSeconds=animal.Name=="Заяц"?.42:animal.Name=="Белка"?.22:.26;
    }

    void Stop()
    {
        // Clearing the flag lets the next visible change run Start again.
        _running = false;
        // Passing null removes the animation, so each property returns to its base value.
        AnimalMove.BeginAnimation(TranslateTransform.XProperty, null);
        AnimalMove.BeginAnimation(TranslateTransform.YProperty, null);
        AnimalFlip.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        Cloud.BeginAnimation(Canvas.LeftProperty, null);
        CelestialGlow.BeginAnimation(OpacityProperty, null);
        WaveA.BeginAnimation(Canvas.LeftProperty, null);
        WaveB.BeginAnimation(Canvas.LeftProperty, null);
        foreach (var l in new[] { LegBackARot, LegFrontARot, LegBackBRot, LegFrontBRot })
            l.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    double _legSeconds = .26;
    void Swing(RotateTransform rotation, double from)
    {
        // Swings from the given angle to its negative and back, each half taking _legSeconds as
        // read at call time.
        rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(from, -from, TimeSpan.FromSeconds(_legSeconds))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        });
    }

    /// <summary>
    /// Creates a new brush per call, so elements assigned in one chained statement share a single
    /// brush.
    /// </summary>
    static Brush B(string value) => new SolidColorBrush(C(value));
    /// <summary>
    /// Parses a color string such as a #RRGGBB value; a string the converter can't read makes it
    /// throw.
    /// </summary>
    static Color C(string value) => (Color)ColorConverter.ConvertFromString(value)!;

    /// <summary>
    /// Body, ear and tail values become element widths and heights. Bob is the vertical bob
    /// amplitude, and Speed is the seconds of one full walk cycle.
    /// </summary>
    sealed record AnimalStyle(string Name,string Main,string Dark,string Light,double BodyWidth,double BodyHeight,
        double EarWidth,double EarHeight,double TailWidth,double TailHeight,double Bob,double Speed,int[] AllowedWorlds);
    sealed record WorldStyle(string Name,string SkyA,string SkyB,string Back,string Front,string Ground,string Track,string Sun,
        bool Night=false,bool Water=false,bool Desert=false,bool Snow=false);
}
