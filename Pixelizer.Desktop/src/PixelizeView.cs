using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Pixelizer.Ai;
using Pixelizer.Core;
using Pixelizer.Desktop.I18n;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

using Dispatcher = Avalonia.Threading.Dispatcher;

namespace Pixelizer.Desktop;

/// <summary>Dither used by the PIXELIZE screen: none, ordered (Bayer) or Floyd–Steinberg.</summary>
public enum DitherAlgo { Nearest, Ordered, Fs }

/// <summary>How the PIXELIZE screen gets its palette: posterize, the RISO-16 table, extracted from an image, or a library palette.</summary>
public enum PalMode { Free, Riso, Extract, Lib }

public partial class PixelizeView : UserControl
{
    private readonly ImagePixelizer _pixelizer = new();
    /// <summary>
    /// Slider changes arriving within 150 ms of each other collapse into one pixelization run
    /// instead of one per tick.
    /// </summary>
    private readonly DispatcherTimer _debounceTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(150)
    };

    // Parâmetros de pixelização exibidos nos controles:
    // pixelSize = lado de cada bloco em píxeis; colors = número de cores;
    // algo = algoritmo de dithering; palMode = como a paleta é obtida.
    // extractSeed = semente usada na extracção da paleta.
    private int _pixelSize = 6;
    private int _colors = 16;
    private int _bright;
    private int _contrast;
    private DitherAlgo _algo = DitherAlgo.Ordered;
    private PalMode _palMode = PalMode.Riso;
    private bool _preserveDetail = true;
    private int _extractSeed = 1;
    private int _libIndex;
    private double _minColorDeltaE = 4.0;      // diferença mínima percebida — evita uma paleta de tons parecidos.
    private PaletteExtractionAlgorithm _extractAlgo; // MedianCut ou KMeans.
    private bool _sharpenEdges;               // Reforça bordas (passagem antes do dithering).
    private bool _antiArtifacts;            // Filtro de artefactos: píxeis isolados viram a cor dominante.
    private int _artifactDepth = 5;        // Nº de blocos verificados à volta — maior = mais agressivo.
    private int _artifactPasses = 2;       // Nº de passagens.
    private float _ditherStrength = 0.5f;  // Força do ruído do dithering: 0 = sem ruído, 1 = ruído pleno.
    private int _smoothing;                // Suavização das bordas pixeladas.
    private int _specks;                   // Ruído dentro do bloco.
    private SixLabors.ImageSharp.Image<Rgba32>? _sourceImage;
    private Bitmap? _sourceBitmap;
    /// <summary>
    /// An async preview compares the generation it started with against this value and drops its
    /// result if a newer image has been loaded since.
    /// </summary>
    private int _sourceGeneration;     // Incrementa a cada novo carregamento — invalida previews assíncronos obsoletos.
    private string? _sourceFileName;
    private SixLabors.ImageSharp.Image<Rgba32>? _paletteImage; // Imagem onde a paleta é extraída, se diferente da principal.
    private int _paletteGeneration;
    private string? _paletteFileName;

    // Zoom e pan partilhados pelos dois painéis:
    // o CompareStage leva o RenderTransform dos dois — escala de 0.25× a 8×.
    private const double MinZoom = 0.25, MaxZoom = 8.0;
    private double _zoom = 1.0;
    private readonly ScaleTransform _stageScale;
    private readonly TranslateTransform _stageTranslate;
    private Avalonia.Point? _panStart;          // Posição do cursor no início do arrasto (null = em repouso).
    private Avalonia.Point _panOriginTranslate; // Translate no início do arrasto.
    private bool _panDragged;          // Distingue pan de clique simples.
    private readonly ExportScaleDialog _exportScale = new();
    private string _lastPalName = "";  // Nome actual da paleta.
    /// <summary>Callback devolvido ao aplicar o ruído, para o redesenhar.</summary>
    private Action _refreshNoise;

    private SixLabors.ImageSharp.Image<Rgba32>? _resultImage; // imagem do painel de resultado.

    /// <summary>
    /// The extracted palette is reused only while this key matches the current extraction inputs;
    /// any differing input forces a new extraction.
    /// </summary>
    private string? _extractKey;                      // registo da extracção já calculada.
    private IReadOnlyList<Rgba32>? _extractPalette;   // paleta pronta, reutilizada quando a chave coincide.

    private bool _running;                   // Em curso uma corrida do motor de pixelização
    /// <summary>
    /// A request arriving while a run is in progress is not started in parallel; it only sets this
    /// flag, and a single extra run follows when the current one ends.
    /// </summary>
    private bool _pendingRun;                // …e chegou outro pedido entretanto — repete no fim.
    private bool _syncing;            // Sincronização programática de controlos — suprime handlers.
    private IReadOnlyList<Rgba32>? _lastPalette; // Última paleta usada no pixelizado.
    private const int EditorMaxSide = 1024;      // Lado máximo da imagem entregue ao editor.

    public PixelizeView()
    {
        InitializeComponent();
        // The constructor casts CompareStage's RenderTransform to a TransformGroup whose first
        // child is a ScaleTransform and second a TranslateTransform; reordering them in the markup
        // makes these casts throw.
        var transforms = ((TransformGroup)CompareStage.RenderTransform!).Children;
        _stageScale = (ScaleTransform)transforms[0];
        _stageTranslate = (TranslateTransform)transforms[1];

        // The returned callback is kept so the noise overlay can be redrawn later without applying
        // it again.
        _refreshNoise = FleckAssets.ApplyNoise(NoiseOverlay, SourceBox, ResultBox);
        // The export scale dialog lives in the view's visual tree, so it is added to the root
        // panel once here rather than opened as a separate window.
        RootPanel.Children.Add(_exportScale);
        WireEvents();
        SyncSettingsUi();
        UpdateEmptyState();

        // Idioma mudou — refresca a etiqueta das cores e o estado do botão da paleta.
        Localizer.Instance.Changed += () =>
        {
            ColorsLabel.Text = Localizer.T(_palMode == PalMode.Extract ? "PxColorsInPalette" : "PxColorsLevels");
            // With no separate palette image, the label shows the same-image text and the button
            // offers a custom source; otherwise the button offers a reset.
            if (_paletteImage is null)
            {
                PaletteSourceLabel.Text = Localizer.T("PxPalSourceSame");
                PaletteSourceButton.Content = Localizer.T("PxPalSourceCustom");
            }
            else
            {
                PaletteSourceButton.Content = Localizer.T("PxPalSourceReset");
            }
        };
    }
}
