/*
 * Translates the editor's interface text into Korean, English, Spanish or French. Callers pass a
 * dotted key to T and get the string for the current language, falling back to Korean and then to
 * the key itself. The current language is held in the static Lang. SetLanguage normalises it,
 * hands it to AppSettings and raises LanguageChanged when it actually changes. LoadSaved reads it
 * back from AppSettings without raising anything. Nothing here pushes new strings out, so a
 * subscriber has to call T again after the event to pick up the new texts.
 */
using System;
using System.Collections.Generic;

namespace PdfTextEditor
{
    /// <summary>
    /// 다국어(i18n). 한국어 / 영어 / 스페인어 / 프랑스어.
    /// 메뉴·버튼·도구 이름·상태 문구·안내창·도구 도움말을 한 곳에서 바꾼다.
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Lowercase code that selects the inner table in Map. The outer dictionary uses the
        /// default case-sensitive comparer, so a value like "EN" would miss its table and T would
        /// fall back to Korean. It stays "ko" until SetLanguage or LoadSaved assigns it, and only
        /// code inside this class can write it.
        /// </summary>
        public static string Lang { get; private set; } = "ko";
        /// <summary>
        /// Raised with no arguments, and only by SetLanguage when the code differs from the
        /// previous one. Handlers read Lang or call T to get the new texts. Like any C# event,
        /// handlers run synchronously on the thread that called SetLanguage, after the new value
        /// has already been stored.
        /// </summary>
        public static event Action? LanguageChanged;

        /// <summary>
        /// Switches the active language, stores it and notifies listeners, always leaving Lang as
        /// one of the four codes Map holds. Traced examples: "EN" becomes "en" and fires the event
        /// if Lang was "ko". "de", "" or null all become "ko". Calling it twice with "fr" stores
        /// twice but fires only once.
        /// </summary>
        public static void SetLanguage(string lang)
        {
            // Null is turned into "ko" before lowercasing, so ToLowerInvariant never runs on null.
            // The invariant culture makes the result independent of the machine's regional
            // settings. No trimming is done, so surrounding spaces survive into the check below.
            lang = (lang ?? "ko").ToLowerInvariant();
            // Any code without a table in Map, including one with spaces such as " en", silently
            // becomes Korean rather than being rejected. This list has to stay in step with Map's
            // outer keys: a language added to Map but not here could never be selected.
            if (lang != "ko" && lang != "en" && lang != "es" && lang != "fr") lang = "ko";
            // The comparison is taken before the assignment. Computed afterwards it would always
            // be false and the event would never fire.
            bool changed = Lang != lang;
            // Stored unconditionally. After the checks above, the value is always exactly one of
            // "ko", "en", "es" or "fr".
            Lang = lang;
            // Runs on every call, even when the language is unchanged. It runs before the event is
            // raised, so the store call has returned by the time any handler executes. Whatever
            // AppSettings does with the value, the in-memory Lang has already been updated.
            AppSettings.SetLanguage(lang);          // 자동 저장
            // Re-selecting the current language raises nothing, so handlers that relabel menus and
            // buttons are not run for a no-op. With no subscribers, the null-conditional call does
            // nothing.
            if (changed) LanguageChanged?.Invoke();
        }

        /// <summary>
        /// Assigns whatever AppSettings.GetLanguage returns straight to Lang. It skips the
        /// lowercasing and four-code check that SetLanguage applies, raises no LanguageChanged, and
        /// writes nothing back. Only code that calls T afterwards sees the loaded language.
        /// </summary>
        public static void LoadSaved()
        {
            // A non-null code that has no table in Map does not make T throw. Lookups under it
            // simply fall through to the Korean texts, as do differently cased codes such as "En".
            Lang = AppSettings.GetLanguage();
        }

        /// <summary>
        /// Resolves a key in three steps: the current language's table, then the Korean table, then
        /// the key string itself. For a non-null key it never returns null. Key case is ignored
        /// because each inner table compares with OrdinalIgnoreCase. Example with Lang "en":
        /// T("Menu.Save") gives "Save". A key present only in the Korean table gives the Korean
        /// text. T("no.such.key") returns "no.such.key" unchanged, leaving the raw key visible
        /// wherever the result is shown.
        /// </summary>
        public static string T(string key)
        {
            // Both lookups must succeed. If Lang has no table, or the table lacks the key, control
            // drops to the Korean fallback rather than returning.
            if (Map.TryGetValue(Lang, out var d) && d.TryGetValue(key, out var v)) return v;
            // Korean is the reference table: a key added only here still resolves in every
            // language, though in Korean. A key added to another language but not here resolves
            // only in that language and shows as the raw key elsewhere. Indexing with ["ko"]
            // relies on that entry existing, which the initializer below provides.
            if (Map["ko"].TryGetValue(key, out var k)) return k;
            // Last resort is the key itself, so callers always get a string to display and never
            // need a null check.
            return key;
        }

        /// <summary>
        /// Translation tables keyed by language code, then by text key, built once at type
        /// initialisation and only read by T. Inner tables ignore key case; the outer one relies on
        /// SetLanguage lowercasing. Callers receive labels verbatim. Tool names contain \n and so
        /// come back as two-line strings. Menu headers carry the same (_F), (_E), (_P), (_D), (_T),
        /// (_H) or (_L) suffix in every language. The lang.* entries name each language in itself,
        /// identically in all four tables, so a language list reads the same whichever language is
        /// active.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Map = new()
        {
            ["ko"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["app.name"] = "PDF 편집기",
                ["menu.file"] = "파일(_F)", ["menu.new"] = "새로 만들기…", ["menu.open"] = "열기", ["menu.save"] = "저장",
                ["menu.saveas"] = "다른 이름으로 저장…", ["menu.print"] = "인쇄…", ["menu.export.word"] = "Word로 내보내기…",
                ["menu.extract"] = "페이지 추출하여 저장…", ["menu.split"] = "페이지별로 분할 저장…", ["menu.exit"] = "종료",
                ["menu.edit"] = "편집(_E)", ["menu.undo"] = "되돌리기", ["menu.find"] = "찾기…",
                ["menu.page"] = "페이지(_P)", ["menu.rotate.cw"] = "시계 방향 회전", ["menu.rotate.ccw"] = "반시계 방향 회전",
                ["menu.page.delete"] = "현재 페이지 삭제", ["menu.page.up"] = "앞으로 이동", ["menu.page.down"] = "뒤로 이동",
                ["menu.page.insert"] = "빈 페이지 삽입 (현재 뒤)", ["menu.page.merge"] = "다른 PDF 삽입/병합 (현재 뒤)…",
                ["menu.page.crop"] = "페이지 자르기…",
                ["menu.doc"] = "문서(_D)", ["menu.watermark"] = "워터마크…", ["menu.header"] = "머리글/바닥글/쪽 번호…",
                ["menu.bg"] = "배경색 (선택한 색)", ["menu.sign"] = "인증서로 전자서명…",
                ["menu.font"] = "글꼴(_T)", ["menu.font.mgr"] = "글꼴 관리…", ["menu.font.refresh"] = "폰트 목록 갱신",
                ["menu.font.prefetch"] = "오프라인용 기본 폰트 받기",
                ["menu.help"] = "도움말(_H)", ["menu.tutorial"] = "시작 가이드 (튜토리얼)", ["menu.register"] = "Windows 기본 프로그램으로 등록…",
                ["menu.unregister"] = "기본 프로그램 등록 해제", ["menu.defaults"] = "Windows 기본 앱 설정 열기", ["menu.about"] = "정보",
                ["menu.lang"] = "언어(_L)",

                ["btn.new"] = "새로 만들기", ["btn.open"] = "열기", ["btn.save"] = "저장", ["btn.saveas"] = "다른 이름",
                ["btn.print"] = "인쇄", ["btn.undo"] = "되돌리기", ["btn.find"] = "찾기",
                ["btn.fit.w"] = "너비", ["btn.fit.page"] = "전체", ["btn.font"] = "글꼴 관리",
                ["lbl.color"] = "색상", ["lbl.width"] = "선 굵기", ["lbl.size"] = "크기", ["lbl.alpha"] = "투명도%", ["lbl.font"] = "글꼴",
                ["chk.bold"] = "굵게", ["chk.italic"] = "기울임", ["chk.fill"] = "도형 채우기",

                ["tool.edit"] = "텍스트\n수정", ["tool.delete"] = "텍스트\n삭제", ["tool.textbox"] = "텍스트\n상자",
                ["tool.image"] = "이미지\n삽입", ["tool.imageedit"] = "이미지\n편집",
                ["tool.table"] = "표", ["tool.chart"] = "그래프",
                ["tool.draw"] = "그리기", ["tool.rect"] = "사각형", ["tool.ellipse"] = "타원", ["tool.line"] = "선",
                ["tool.arrow"] = "화살표", ["tool.pen"] = "펜/서명",
                ["tool.annot"] = "주석", ["tool.highlight"] = "형광펜", ["tool.underline"] = "밑줄", ["tool.strike"] = "취소선",
                ["tool.note"] = "메모", ["tool.link"] = "링크",

                ["status.open"] = "PDF 파일을 여세요.",
                ["hint.edit"] = "수정할 글자(같은 줄 묶음)를 클릭하세요. Enter 확정 / Esc 취소. 글꼴·굵게·기울임은 위 옵션으로 지정",
                ["hint.delete"] = "삭제할 텍스트를 클릭하세요.",
                ["hint.textbox"] = "클릭한 위치에 텍스트 상자를 넣습니다.",
                ["hint.image"] = "클릭하면 원본 비율로, 드래그하면 그 영역에 맞춰 이미지를 넣습니다.",
                ["hint.imageedit"] = "이미지를 클릭해 선택하세요. Delete로 완전 삭제, 모서리를 드래그해 크기를 바꿉니다.",
                ["hint.table"] = "드래그한 영역에 표를 넣습니다.",
                ["hint.chart"] = "드래그한 영역에 막대 그래프를 넣습니다.",
                ["hint.rect"] = "드래그해서 사각형을 그립니다.",
                ["hint.ellipse"] = "드래그해서 타원을 그립니다.",
                ["hint.line"] = "드래그해서 선을 그립니다.",
                ["hint.arrow"] = "드래그해서 화살표를 그립니다.",
                ["hint.pen"] = "마우스로 자유롭게 그립니다.",
                ["hint.highlight"] = "드래그한 영역에 형광펜을 칠합니다.",
                ["hint.underline"] = "드래그한 텍스트 영역에 밑줄을 긋습니다.",
                ["hint.strike"] = "드래그한 영역에 취소선을 긋습니다.",
                ["hint.note"] = "클릭한 위치에 메모를 추가합니다.",
                ["hint.link"] = "드래그한 영역에 링크를 만듭니다.",

                ["dlg.open.title"] = "PDF 불러오기",
                ["dlg.open.body"] = "이 프로그램은 어도비의 유료 글꼴은 사용할 수 없습니다.\n따라서 없는 글꼴은 다른 글꼴로 대체될 수 있습니다.\n\n불러오시겠습니까?\n(글꼴을 추가하면 원본에 가깝게 불러올 수 있습니다.)",
                ["dlg.open.ok"] = "불러오기", ["dlg.open.cancel"] = "취소",
                ["dlg.unsaved"] = "수정 사항이 있습니다. 저장하시겠습니까?", ["dlg.yes"] = "예", ["dlg.no"] = "아니요", ["dlg.cancel"] = "취소",
                ["title.untitled"] = "제목 없음",
                ["lang.ko"] = "한국어", ["lang.en"] = "English", ["lang.es"] = "Español", ["lang.fr"] = "Français",
            },

            ["en"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["app.name"] = "PDF Editor",
                ["menu.file"] = "File(_F)", ["menu.new"] = "New…", ["menu.open"] = "Open", ["menu.save"] = "Save",
                ["menu.saveas"] = "Save As…", ["menu.print"] = "Print…", ["menu.export.word"] = "Export to Word…",
                ["menu.extract"] = "Extract Pages…", ["menu.split"] = "Split Pages…", ["menu.exit"] = "Exit",
                ["menu.edit"] = "Edit(_E)", ["menu.undo"] = "Undo", ["menu.find"] = "Find…",
                ["menu.page"] = "Page(_P)", ["menu.rotate.cw"] = "Rotate Clockwise", ["menu.rotate.ccw"] = "Rotate Counter-clockwise",
                ["menu.page.delete"] = "Delete Current Page", ["menu.page.up"] = "Move Forward", ["menu.page.down"] = "Move Backward",
                ["menu.page.insert"] = "Insert Blank Page (after current)", ["menu.page.merge"] = "Insert/Merge PDF (after current)…",
                ["menu.page.crop"] = "Crop Page…",
                ["menu.doc"] = "Document(_D)", ["menu.watermark"] = "Watermark…", ["menu.header"] = "Header/Footer/Page Numbers…",
                ["menu.bg"] = "Background Color (selected)", ["menu.sign"] = "Sign with Certificate…",
                ["menu.font"] = "Fonts(_T)", ["menu.font.mgr"] = "Font Manager…", ["menu.font.refresh"] = "Refresh Font List",
                ["menu.font.prefetch"] = "Download Offline Fonts",
                ["menu.help"] = "Help(_H)", ["menu.tutorial"] = "Getting Started", ["menu.register"] = "Register as Default PDF App…",
                ["menu.unregister"] = "Unregister Default App", ["menu.defaults"] = "Open Windows Default Apps", ["menu.about"] = "About",
                ["menu.lang"] = "Language(_L)",

                ["btn.new"] = "New", ["btn.open"] = "Open", ["btn.save"] = "Save", ["btn.saveas"] = "Save As",
                ["btn.print"] = "Print", ["btn.undo"] = "Undo", ["btn.find"] = "Find",
                ["btn.fit.w"] = "Width", ["btn.fit.page"] = "Page", ["btn.font"] = "Fonts",
                ["lbl.color"] = "Color", ["lbl.width"] = "Stroke", ["lbl.size"] = "Size", ["lbl.alpha"] = "Opacity%", ["lbl.font"] = "Font",
                ["chk.bold"] = "Bold", ["chk.italic"] = "Italic", ["chk.fill"] = "Fill shapes",

                ["tool.edit"] = "Edit\nText", ["tool.delete"] = "Delete\nText", ["tool.textbox"] = "Text\nBox",
                ["tool.image"] = "Insert\nImage", ["tool.imageedit"] = "Edit\nImage",
                ["tool.table"] = "Table", ["tool.chart"] = "Chart",
                ["tool.draw"] = "Draw", ["tool.rect"] = "Rectangle", ["tool.ellipse"] = "Ellipse", ["tool.line"] = "Line",
                ["tool.arrow"] = "Arrow", ["tool.pen"] = "Pen",
                ["tool.annot"] = "Annotate", ["tool.highlight"] = "Highlight", ["tool.underline"] = "Underline", ["tool.strike"] = "Strikethrough",
                ["tool.note"] = "Note", ["tool.link"] = "Link",

                ["status.open"] = "Open a PDF file.",
                ["hint.edit"] = "Click text to edit. Enter to apply / Esc to cancel.",
                ["hint.delete"] = "Click text to delete.",
                ["hint.textbox"] = "Click to place a text box.",
                ["hint.image"] = "Click or drag to insert an image.",
                ["hint.imageedit"] = "Click an image. Delete to remove, drag corner to resize.",
                ["hint.table"] = "Drag an area to insert a table.",
                ["hint.chart"] = "Drag an area to insert a bar chart.",
                ["hint.rect"] = "Drag to draw a rectangle.",
                ["hint.ellipse"] = "Drag to draw an ellipse.",
                ["hint.line"] = "Drag to draw a line.",
                ["hint.arrow"] = "Drag to draw an arrow.",
                ["hint.pen"] = "Draw freely with the mouse.",
                ["hint.highlight"] = "Drag to highlight.",
                ["hint.underline"] = "Drag to underline.",
                ["hint.strike"] = "Drag to strike through.",
                ["hint.note"] = "Click to add a note.",
                ["hint.link"] = "Drag to create a link.",

                ["dlg.open.title"] = "Open PDF",
                ["dlg.open.body"] = "This app cannot use Adobe paid fonts.\nMissing fonts may be substituted.\n\nOpen anyway?\n(Add fonts in Font Manager for better matches.)",
                ["dlg.open.ok"] = "Open", ["dlg.open.cancel"] = "Cancel",
                ["dlg.unsaved"] = "You have unsaved changes. Save?", ["dlg.yes"] = "Yes", ["dlg.no"] = "No", ["dlg.cancel"] = "Cancel",
                ["title.untitled"] = "Untitled",
                ["lang.ko"] = "한국어", ["lang.en"] = "English", ["lang.es"] = "Español", ["lang.fr"] = "Français",
            },

            ["es"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["app.name"] = "Editor PDF",
                ["menu.file"] = "Archivo(_F)", ["menu.new"] = "Nuevo…", ["menu.open"] = "Abrir", ["menu.save"] = "Guardar",
                ["menu.saveas"] = "Guardar como…", ["menu.print"] = "Imprimir…", ["menu.export.word"] = "Exportar a Word…",
                ["menu.extract"] = "Extraer páginas…", ["menu.split"] = "Dividir páginas…", ["menu.exit"] = "Salir",
                ["menu.edit"] = "Editar(_E)", ["menu.undo"] = "Deshacer", ["menu.find"] = "Buscar…",
                ["menu.page"] = "Página(_P)", ["menu.rotate.cw"] = "Rotar a la derecha", ["menu.rotate.ccw"] = "Rotar a la izquierda",
                ["menu.page.delete"] = "Eliminar página actual", ["menu.page.up"] = "Mover adelante", ["menu.page.down"] = "Mover atrás",
                ["menu.page.insert"] = "Insertar página en blanco", ["menu.page.merge"] = "Insertar/Combinar PDF…",
                ["menu.page.crop"] = "Recortar página…",
                ["menu.doc"] = "Documento(_D)", ["menu.watermark"] = "Marca de agua…", ["menu.header"] = "Encabezado/Pie/Números…",
                ["menu.bg"] = "Color de fondo", ["menu.sign"] = "Firmar con certificado…",
                ["menu.font"] = "Fuentes(_T)", ["menu.font.mgr"] = "Administrar fuentes…", ["menu.font.refresh"] = "Actualizar lista de fuentes",
                ["menu.font.prefetch"] = "Descargar fuentes sin conexión",
                ["menu.help"] = "Ayuda(_H)", ["menu.tutorial"] = "Guía de inicio", ["menu.register"] = "Registrar como app PDF predeterminada…",
                ["menu.unregister"] = "Quitar registro predeterminado", ["menu.defaults"] = "Abrir apps predeterminadas de Windows", ["menu.about"] = "Acerca de",
                ["menu.lang"] = "Idioma(_L)",

                ["btn.new"] = "Nuevo", ["btn.open"] = "Abrir", ["btn.save"] = "Guardar", ["btn.saveas"] = "Guardar como",
                ["btn.print"] = "Imprimir", ["btn.undo"] = "Deshacer", ["btn.find"] = "Buscar",
                ["btn.fit.w"] = "Ancho", ["btn.fit.page"] = "Página", ["btn.font"] = "Fuentes",
                ["lbl.color"] = "Color", ["lbl.width"] = "Trazo", ["lbl.size"] = "Tamaño", ["lbl.alpha"] = "Opacidad%", ["lbl.font"] = "Fuente",
                ["chk.bold"] = "Negrita", ["chk.italic"] = "Cursiva", ["chk.fill"] = "Rellenar formas",

                ["tool.edit"] = "Editar\ntexto", ["tool.delete"] = "Borrar\ntexto", ["tool.textbox"] = "Cuadro\nde texto",
                ["tool.image"] = "Insertar\nimagen", ["tool.imageedit"] = "Editar\nimagen",
                ["tool.table"] = "Tabla", ["tool.chart"] = "Gráfico",
                ["tool.draw"] = "Dibujar", ["tool.rect"] = "Rectángulo", ["tool.ellipse"] = "Elipse", ["tool.line"] = "Línea",
                ["tool.arrow"] = "Flecha", ["tool.pen"] = "Lápiz",
                ["tool.annot"] = "Anotar", ["tool.highlight"] = "Resaltar", ["tool.underline"] = "Subrayar", ["tool.strike"] = "Tachado",
                ["tool.note"] = "Nota", ["tool.link"] = "Enlace",

                ["status.open"] = "Abra un archivo PDF.",
                ["hint.edit"] = "Haga clic en el texto para editar. Enter aplicar / Esc cancelar.",
                ["hint.delete"] = "Haga clic en el texto para eliminar.",
                ["hint.textbox"] = "Haga clic para colocar un cuadro de texto.",
                ["hint.image"] = "Haga clic o arrastre para insertar una imagen.",
                ["hint.imageedit"] = "Seleccione una imagen. Delete para borrar, arrastre la esquina para redimensionar.",
                ["hint.table"] = "Arrastre un área para insertar una tabla.",
                ["hint.chart"] = "Arrastre un área para insertar un gráfico.",
                ["hint.rect"] = "Arrastre para dibujar un rectángulo.",
                ["hint.ellipse"] = "Arrastre para dibujar una elipse.",
                ["hint.line"] = "Arrastre para dibujar una línea.",
                ["hint.arrow"] = "Arrastre para dibujar una flecha.",
                ["hint.pen"] = "Dibuje libremente con el ratón.",
                ["hint.highlight"] = "Arrastre para resaltar.",
                ["hint.underline"] = "Arrastre para subrayar.",
                ["hint.strike"] = "Arrastre para tachar.",
                ["hint.note"] = "Haga clic para añadir una nota.",
                ["hint.link"] = "Arrastre para crear un enlace.",

                ["dlg.open.title"] = "Abrir PDF",
                ["dlg.open.body"] = "Esta aplicación no puede usar fuentes de pago de Adobe.\nLas fuentes faltantes pueden sustituirse.\n\n¿Abrir de todos modos?\n(Añada fuentes en el administrador para mejor coincidencia.)",
                ["dlg.open.ok"] = "Abrir", ["dlg.open.cancel"] = "Cancelar",
                ["dlg.unsaved"] = "Hay cambios sin guardar. ¿Guardar?", ["dlg.yes"] = "Sí", ["dlg.no"] = "No", ["dlg.cancel"] = "Cancelar",
                ["title.untitled"] = "Sin título",
                ["lang.ko"] = "한국어", ["lang.en"] = "English", ["lang.es"] = "Español", ["lang.fr"] = "Français",
            },

            ["fr"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["app.name"] = "Éditeur PDF",
                ["menu.file"] = "Fichier(_F)", ["menu.new"] = "Nouveau…", ["menu.open"] = "Ouvrir", ["menu.save"] = "Enregistrer",
                ["menu.saveas"] = "Enregistrer sous…", ["menu.print"] = "Imprimer…", ["menu.export.word"] = "Exporter vers Word…",
                ["menu.extract"] = "Extraire des pages…", ["menu.split"] = "Diviser les pages…", ["menu.exit"] = "Quitter",
                ["menu.edit"] = "Édition(_E)", ["menu.undo"] = "Annuler", ["menu.find"] = "Rechercher…",
                ["menu.page"] = "Page(_P)", ["menu.rotate.cw"] = "Rotation horaire", ["menu.rotate.ccw"] = "Rotation antihoraire",
                ["menu.page.delete"] = "Supprimer la page", ["menu.page.up"] = "Déplacer vers l’avant", ["menu.page.down"] = "Déplacer vers l’arrière",
                ["menu.page.insert"] = "Insérer une page vide", ["menu.page.merge"] = "Insérer/Fusionner un PDF…",
                ["menu.page.crop"] = "Recadrer la page…",
                ["menu.doc"] = "Document(_D)", ["menu.watermark"] = "Filigrane…", ["menu.header"] = "En-tête/Pied/Numéros…",
                ["menu.bg"] = "Couleur d’arrière-plan", ["menu.sign"] = "Signer avec certificat…",
                ["menu.font"] = "Polices(_T)", ["menu.font.mgr"] = "Gestionnaire de polices…", ["menu.font.refresh"] = "Actualiser la liste",
                ["menu.font.prefetch"] = "Télécharger les polices hors ligne",
                ["menu.help"] = "Aide(_H)", ["menu.tutorial"] = "Guide de démarrage", ["menu.register"] = "Définir comme appli PDF par défaut…",
                ["menu.unregister"] = "Annuler l’association", ["menu.defaults"] = "Ouvrir les applications par défaut", ["menu.about"] = "À propos",
                ["menu.lang"] = "Langue(_L)",

                ["btn.new"] = "Nouveau", ["btn.open"] = "Ouvrir", ["btn.save"] = "Enregistrer", ["btn.saveas"] = "Enreg. sous",
                ["btn.print"] = "Imprimer", ["btn.undo"] = "Annuler", ["btn.find"] = "Rechercher",
                ["btn.fit.w"] = "Largeur", ["btn.fit.page"] = "Page", ["btn.font"] = "Polices",
                ["lbl.color"] = "Couleur", ["lbl.width"] = "Trait", ["lbl.size"] = "Taille", ["lbl.alpha"] = "Opacité%", ["lbl.font"] = "Police",
                ["chk.bold"] = "Gras", ["chk.italic"] = "Italique", ["chk.fill"] = "Remplir formes",

                ["tool.edit"] = "Modifier\ntexte", ["tool.delete"] = "Supprimer\ntexte", ["tool.textbox"] = "Zone\nde texte",
                ["tool.image"] = "Insérer\nimage", ["tool.imageedit"] = "Modifier\nimage",
                ["tool.table"] = "Tableau", ["tool.chart"] = "Graphique",
                ["tool.draw"] = "Dessin", ["tool.rect"] = "Rectangle", ["tool.ellipse"] = "Ellipse", ["tool.line"] = "Ligne",
                ["tool.arrow"] = "Flèche", ["tool.pen"] = "Stylo",
                ["tool.annot"] = "Annoter", ["tool.highlight"] = "Surligner", ["tool.underline"] = "Souligner", ["tool.strike"] = "Barrer",
                ["tool.note"] = "Note", ["tool.link"] = "Lien",

                ["status.open"] = "Ouvrez un fichier PDF.",
                ["hint.edit"] = "Cliquez sur le texte pour modifier. Entrée valider / Échap annuler.",
                ["hint.delete"] = "Cliquez sur le texte à supprimer.",
                ["hint.textbox"] = "Cliquez pour placer une zone de texte.",
                ["hint.image"] = "Cliquez ou faites glisser pour insérer une image.",
                ["hint.imageedit"] = "Sélectionnez une image. Suppr pour supprimer, coin pour redimensionner.",
                ["hint.table"] = "Faites glisser une zone pour un tableau.",
                ["hint.chart"] = "Faites glisser une zone pour un graphique.",
                ["hint.rect"] = "Faites glisser pour un rectangle.",
                ["hint.ellipse"] = "Faites glisser pour une ellipse.",
                ["hint.line"] = "Faites glisser pour une ligne.",
                ["hint.arrow"] = "Faites glisser pour une flèche.",
                ["hint.pen"] = "Dessinez librement à la souris.",
                ["hint.highlight"] = "Faites glisser pour surligner.",
                ["hint.underline"] = "Faites glisser pour souligner.",
                ["hint.strike"] = "Faites glisser pour barrer.",
                ["hint.note"] = "Cliquez pour ajouter une note.",
                ["hint.link"] = "Faites glisser pour créer un lien.",

                ["dlg.open.title"] = "Ouvrir le PDF",
                ["dlg.open.body"] = "Cette application ne peut pas utiliser les polices payantes Adobe.\nLes polices manquantes peuvent être remplacées.\n\nOuvrir quand même ?\n(Ajoutez des polices pour un meilleur rendu.)",
                ["dlg.open.ok"] = "Ouvrir", ["dlg.open.cancel"] = "Annuler",
                ["dlg.unsaved"] = "Modifications non enregistrées. Enregistrer ?", ["dlg.yes"] = "Oui", ["dlg.no"] = "Non", ["dlg.cancel"] = "Annuler",
                ["title.untitled"] = "Sans titre",
                ["lang.ko"] = "한국어", ["lang.en"] = "English", ["lang.es"] = "Español", ["lang.fr"] = "Français",
            },
        };
    }
}
