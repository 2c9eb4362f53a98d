/*
 * Translates the Korean text of WPF windows into the current language by table lookup, with no
 * per-window code. Enable registers one class handler for the Loaded event of Window; when a
 * window itself finishes loading, Translate queues a pass on its dispatcher that rewrites the
 * title and walks the visual and logical trees, replacing string titles, contents, headers,
 * tooltips and unbound inline runs. TranslateText looks text up in the map for Loc.Lang, first as
 * a whole string, then by substring replacement. With "ko", or a language that has no map, every
 * string is left as it is.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace PdfTextEditor;

public static class DisplayTextTranslator
{
    /// <summary>
    /// Set by Enable and never cleared, so the class handler is registered at most once per
    /// process; a second registration would run every translation twice.
    /// </summary>
    private static bool _enabled;

    /// <summary>
    /// Only windows that load after this call are translated automatically; a window already shown
    /// must be passed to Translate directly.
    /// </summary>
    public static void Enable()
    {
        if (_enabled) return;
        _enabled = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnWindowLoaded));
    }

    /// <summary>
    /// The "ko" check uses the language at the moment of the call and ignores case. The walk itself
    /// is queued at Loaded priority on the window's own dispatcher rather than run at once, so it
    /// reads the element trees as they are when the queued action runs.
    /// </summary>
    public static void Translate(Window window)
    {
        if (Loc.Lang.Equals("ko", StringComparison.OrdinalIgnoreCase)) return;
        window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            window.Title = TranslateText(window.Title);
            TranslateObject(window);
            if (window.Content is DependencyObject content) TranslateObject(content);
        }));
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Only a Loaded event whose source is the window itself starts a pass; everything inside
        // the window is then covered by the tree walk.
        if (sender is Window window && ReferenceEquals(e.OriginalSource, window)) Translate(window);
    }

    /// <summary>
    /// Returns null as an empty string and blank text unchanged. Other text is first looked up as
    /// an exact key of the current language's map, then translated by substring replacement; a
    /// language with no map returns the text untouched. Example with "en": "취소" matches exactly and
    /// becomes "Cancel".
    /// </summary>
    private static string TranslateText(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return source ?? string.Empty;
        if (!Maps.TryGetValue(Loc.Lang, out var map)) return source;
        if (map.TryGetValue(source, out var exact)) return exact;

        // Text with no exact entry is translated by replacing every known key inside it, longest
        // key first, so "취소선" is not cut by "취소". For example, "PDF 편집기 도움말" first becomes
        // "PDF Editor 도움말", then "PDF Editor Help".
        var translated = source;
        foreach (var item in map.OrderByDescending(item => item.Key.Length))
        {
            // One-character keys such as "선" are skipped here so they cannot change single
            // characters inside other words; they still translate when they are the whole text,
            // through the exact lookup above.
            if (item.Key.Length < 2) continue;
            translated = translated.Replace(item.Key, item.Value, StringComparison.Ordinal);
        }
        return translated;
    }

    /// <summary>
    /// Recursive walk: the switch handles the element's own text, the tooltip is handled for each
    /// FrameworkElement that gets past the switch, and then both child lists are visited, so an
    /// element listed in both trees is visited twice.
    /// </summary>
    private static void TranslateObject(DependencyObject obj)
    {
        // A switch runs only the first matching case, so order matters: Window comes before
        // ContentControl, which Window derives from, and a HeaderedContentControl whose Content is
        // a string is handled by the ContentControl case, leaving its Header as it is.
        switch (obj)
        {
            case Window w:
                w.Title = TranslateText(w.Title);
                break;
            // This case returns instead of breaking, so a bound TextBlock's tooltip and any
            // children are not visited.
            case TextBlock tb when BindingOperations.IsDataBound(tb, TextBlock.TextProperty):
                // A local value would replace the binding, so a bound text is left as it is.
                return;
            case TextBlock tb:
                // Inline Runs are translated in place, not through Text, so formatted inlines and
                // hyperlinks keep their form. Runs inside a Span are reached by the case below.
                foreach (var inline in tb.Inlines.ToList())
                    if (inline is Run run && !BindingOperations.IsDataBound(run, Run.TextProperty)) run.Text = TranslateText(run.Text);
                break;
            // Only direct Run children are translated here; a nested Span is itself a logical
            // child and is reached by the recursion.
            case Span span:
                foreach (var inline in span.Inlines.ToList())
                    if (inline is Run run && !BindingOperations.IsDataBound(run, Run.TextProperty)) run.Text = TranslateText(run.Text);
                break;
            // Only string content is touched; content that is an element, such as a panel, is
            // reached through the tree walk below.
            case ContentControl cc when cc.Content is string contentText:
                cc.Content = TranslateText(contentText);
                break;
            // Covers headered controls whose Content is not a string, for example a GroupBox
            // holding a panel.
            case HeaderedContentControl hcc when hcc.Header is string header:
                hcc.Header = TranslateText(header);
                break;
            // Covers items such as MenuItem and TreeViewItem; only a plain string Header is
            // replaced.
            case HeaderedItemsControl hic when hic.Header is string itemsHeader:
                hic.Header = TranslateText(itemsHeader);
                break;
        }
        // A tooltip given as a ToolTip object or another element is not a string and is left
        // unchanged.
        if (obj is FrameworkElement fe && fe.ToolTip is string tip) fe.ToolTip = TranslateText(tip);

        // Only a Visual has visual children; a Span or other content element is walked logically.
        int count = obj is Visual ? VisualTreeHelper.GetChildrenCount(obj) : 0;
        // Visual children include parts built by control templates, which the logical tree does
        // not list.
        for (int i = 0; i < count; i++)
            TranslateObject(VisualTreeHelper.GetChild(obj, i));

        // The children are listed first, since translating a Span's runs changes its TextBlock's
        // content.
        foreach (var child in LogicalTreeHelper.GetChildren(obj).Cast<object>().ToList())
            if (child is DependencyObject childObject) TranslateObject(childObject);
    }

    /// <summary>
    /// Language code to translation table. The outer lookup ignores case, so "EN" finds the "en"
    /// table; keys inside a table are matched ordinally, exactly as written, for both the exact
    /// lookup and Replace. Tables exist for "en", "es" and "fr"; any other language leaves text
    /// untranslated.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Maps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = new(StringComparer.Ordinal)
        {
            ["PDF 편집기"] = "PDF Editor", ["시작 가이드"] = "Getting Started", ["글꼴 관리"] = "Font Manager",
            ["확인"] = "OK", ["취소"] = "Cancel", ["닫기"] = "Close", ["이전"] = "Previous", ["다음"] = "Next", ["완료"] = "Finish",
            ["저장"] = "Save", ["열기"] = "Open", ["삭제"] = "Delete", ["추가"] = "Add", ["새로 고침"] = "Refresh", ["찾기"] = "Find",
            ["인쇄"] = "Print", ["적용"] = "Apply", ["선택"] = "Select", ["다운로드"] = "Download",
            ["파일"] = "File", ["편집"] = "Edit", ["페이지"] = "Page", ["문서"] = "Document", ["글꼴"] = "Font", ["도움말"] = "Help", ["언어"] = "Language",
            ["이름"] = "Name", ["크기"] = "Size", ["색상"] = "Color", ["굵게"] = "Bold", ["기울임"] = "Italic", ["밑줄"] = "Underline",
            ["텍스트 수정"] = "Edit Text", ["텍스트 삭제"] = "Delete Text", ["이미지 추가"] = "Add Image", ["이미지 수정"] = "Edit Image", ["표 추가"] = "Add Table", ["차트 추가"] = "Add Chart",
            ["사각형"] = "Rectangle", ["타원"] = "Ellipse", ["선"] = "Line", ["화살표"] = "Arrow", ["펜/서명"] = "Pen / Signature", ["형광펜"] = "Highlight", ["취소선"] = "Strikethrough", ["메모"] = "Note", ["링크"] = "Link",
            ["되돌리기"] = "Undo", ["확대"] = "Zoom In", ["축소"] = "Zoom Out", ["너비 맞춤"] = "Fit Width", ["페이지 맞춤"] = "Fit Page", ["현재 페이지"] = "Current Page", ["전체 페이지"] = "All Pages",
            ["내 컴퓨터에서 글꼴 추가"] = "Add Font from Computer", ["선택 글꼴 다운로드"] = "Download Selected Font", ["글꼴 목록 새로 고침"] = "Refresh Font List",
            ["다시 표시하지 않음"] = "Do not show again", ["튜토리얼 다시 보기"] = "Show Tutorial Again",
            ["PDF 편집기에 오신 것을 환영합니다"] = "Welcome to PDF Editor", ["1. 파일 열기 · 새로 만들기 · 저장"] = "1. Open, Create and Save Files",
            ["2. 텍스트 수정 · 삭제"] = "2. Edit and Delete Text", ["3. 글꼴 관리"] = "3. Font Management", ["4. 그리기 · 주석 · 페이지"] = "4. Drawing, Comments and Pages", ["5. 보기 · 되돌리기 · 팁"] = "5. View, Undo and Tips",
            ["수정 사항이 있습니다. 저장하시겠습니까?"] = "There are unsaved changes. Do you want to save them?", ["오류"] = "Error", ["경고"] = "Warning", ["정보"] = "Information",
            ["처리 중…"] = "Processing…", ["준비"] = "Ready"
        },
        ["es"] = new(StringComparer.Ordinal)
        {
            ["PDF 편집기"] = "Editor de PDF", ["시작 가이드"] = "Guía de inicio", ["글꼴 관리"] = "Administrador de fuentes", ["확인"] = "Aceptar", ["취소"] = "Cancelar", ["닫기"] = "Cerrar", ["이전"] = "Anterior", ["다음"] = "Siguiente", ["완료"] = "Finalizar", ["저장"] = "Guardar", ["열기"] = "Abrir", ["삭제"] = "Eliminar", ["추가"] = "Agregar", ["새로 고침"] = "Actualizar", ["찾기"] = "Buscar", ["인쇄"] = "Imprimir", ["적용"] = "Aplicar", ["선택"] = "Seleccionar", ["다운로드"] = "Descargar",
            ["파일"] = "Archivo", ["편집"] = "Editar", ["페이지"] = "Página", ["문서"] = "Documento", ["글꼴"] = "Fuente", ["도움말"] = "Ayuda", ["언어"] = "Idioma",
            ["이름"] = "Nombre", ["크기"] = "Tamaño", ["색상"] = "Color", ["굵게"] = "Negrita", ["기울임"] = "Cursiva", ["밑줄"] = "Subrayado",
            ["텍스트 수정"] = "Editar texto", ["텍스트 삭제"] = "Eliminar texto", ["이미지 추가"] = "Agregar imagen", ["이미지 수정"] = "Editar imagen", ["표 추가"] = "Agregar tabla", ["차트 추가"] = "Agregar gráfico",
            ["사각형"] = "Rectángulo", ["타원"] = "Elipse", ["선"] = "Línea", ["화살표"] = "Flecha", ["펜/서명"] = "Lápiz / Firma", ["형광펜"] = "Resaltador", ["취소선"] = "Tachado", ["메모"] = "Nota", ["링크"] = "Enlace",
            ["되돌리기"] = "Deshacer", ["확대"] = "Acercar", ["축소"] = "Alejar", ["너비 맞춤"] = "Ajustar al ancho", ["페이지 맞춤"] = "Ajustar a la página", ["현재 페이지"] = "Página actual", ["전체 페이지"] = "Todas las páginas",
            ["내 컴퓨터에서 글꼴 추가"] = "Agregar fuente desde el equipo", ["선택 글꼴 다운로드"] = "Descargar fuente seleccionada", ["글꼴 목록 새로 고침"] = "Actualizar lista de fuentes",
            ["다시 표시하지 않음"] = "No volver a mostrar", ["튜토리얼 다시 보기"] = "Mostrar tutorial de nuevo",
            ["PDF 편집기에 오신 것을 환영합니다"] = "Bienvenido al Editor de PDF", ["1. 파일 열기 · 새로 만들기 · 저장"] = "1. Abrir, crear y guardar archivos",
            ["2. 텍스트 수정 · 삭제"] = "2. Editar y eliminar texto", ["3. 글꼴 관리"] = "3. Administración de fuentes", ["4. 그리기 · 주석 · 페이지"] = "4. Dibujo, comentarios y páginas", ["5. 보기 · 되돌리기 · 팁"] = "5. Vista, deshacer y consejos",
            ["수정 사항이 있습니다. 저장하시겠습니까?"] = "Hay cambios sin guardar. ¿Desea guardarlos?", ["오류"] = "Error", ["경고"] = "Advertencia", ["정보"] = "Información", ["처리 중…"] = "Procesando…", ["준비"] = "Listo"
        },
        ["fr"] = new(StringComparer.Ordinal)
        {
            ["PDF 편집기"] = "Éditeur PDF", ["시작 가이드"] = "Guide de démarrage", ["글꼴 관리"] = "Gestionnaire de polices", ["확인"] = "OK", ["취소"] = "Annuler", ["닫기"] = "Fermer", ["이전"] = "Précédent", ["다음"] = "Suivant", ["완료"] = "Terminer", ["저장"] = "Enregistrer", ["열기"] = "Ouvrir", ["삭제"] = "Supprimer", ["추가"] = "Ajouter", ["새로 고침"] = "Actualiser", ["찾기"] = "Rechercher", ["인쇄"] = "Imprimer", ["적용"] = "Appliquer", ["선택"] = "Sélectionner", ["다운로드"] = "Télécharger",
            ["파일"] = "Fichier", ["편집"] = "Édition", ["페이지"] = "Page", ["문서"] = "Document", ["글꼴"] = "Police", ["도움말"] = "Aide", ["언어"] = "Langue",
            ["이름"] = "Nom", ["크기"] = "Taille", ["색상"] = "Couleur", ["굵게"] = "Gras", ["기울임"] = "Italique", ["밑줄"] = "Souligné",
            ["텍스트 수정"] = "Modifier le texte", ["텍스트 삭제"] = "Supprimer le texte", ["이미지 추가"] = "Ajouter une image", ["이미지 수정"] = "Modifier l’image", ["표 추가"] = "Ajouter un tableau", ["차트 추가"] = "Ajouter un graphique",
            ["사각형"] = "Rectangle", ["타원"] = "Ellipse", ["선"] = "Ligne", ["화살표"] = "Flèche", ["펜/서명"] = "Stylo / Signature", ["형광펜"] = "Surligneur", ["취소선"] = "Barré", ["메모"] = "Note", ["링크"] = "Lien",
            ["되돌리기"] = "Annuler l’action", ["확대"] = "Zoom avant", ["축소"] = "Zoom arrière", ["너비 맞춤"] = "Ajuster à la largeur", ["페이지 맞춤"] = "Ajuster à la page", ["현재 페이지"] = "Page actuelle", ["전체 페이지"] = "Toutes les pages",
            ["내 컴퓨터에서 글꼴 추가"] = "Ajouter une police depuis l’ordinateur", ["선택 글꼴 다운로드"] = "Télécharger la police sélectionnée", ["글꼴 목록 새로 고침"] = "Actualiser la liste des polices",
            ["다시 표시하지 않음"] = "Ne plus afficher", ["튜토리얼 다시 보기"] = "Afficher à nouveau le tutoriel",
            ["PDF 편집기에 오신 것을 환영합니다"] = "Bienvenue dans l’Éditeur PDF", ["1. 파일 열기 · 새로 만들기 · 저장"] = "1. Ouvrir, créer et enregistrer des fichiers",
            ["2. 텍스트 수정 · 삭제"] = "2. Modifier et supprimer du texte", ["3. 글꼴 관리"] = "3. Gestion des polices", ["4. 그리기 · 주석 · 페이지"] = "4. Dessin, commentaires et pages", ["5. 보기 · 되돌리기 · 팁"] = "5. Affichage, annulation et conseils",
            ["수정 사항이 있습니다. 저장하시겠습니까?"] = "Des modifications ne sont pas enregistrées. Voulez-vous les enregistrer ?", ["오류"] = "Erreur", ["경고"] = "Avertissement", ["정보"] = "Informations", ["처리 중…"] = "Traitement…", ["준비"] = "Prêt"
        }
    };
}
