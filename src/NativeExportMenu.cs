/*
 * Adds a "Log Exporter" entry under the Settings row of the pause menu and builds, on first open,
 * a two-page panel (export page and options page) from clones of the menu's own button, text and
 * checkbox templates. Each frame, Tick reads a View snapshot through the read callback and pushes
 * it into toggles, texts and buttons. The user's actions go back out through the Action callbacks
 * passed to the constructor. Harmony patches on Menu route Escape or gamepad cancel to this panel,
 * re-splice the entry into the menu's navigation, and close the panel when the menu hides. Layout
 * and gamepad links are recomputed only when a change marks them dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace ValheimLogExporter
{
    internal sealed class NativeExportMenu : IDisposable
    {
        /// <summary>
        /// Snapshot of exporter state read once per Tick. Null strings display as empty, except
        /// ChatWarning, where null selects the default description. A non-null Blocked disables the
        /// export button.
        /// </summary>
        internal struct View
        {
            internal string Status, Blocked, LastArchive, ChatWarning, ServerHint, ObserverHint, ClearStatus;
            internal bool Busy, Exporting, CanCancel, CanOpenFolder, IsRemote;
            internal bool Recording;
            internal bool AutomaticallyOpenFolder, IncludeServer, CanIncludeServer, IncludeWorld;
            internal bool CanIncludeWorld, ObserveEwp, CanObserveEwp;
            internal bool AutoClearLogs, CanClearLogs, Clearing, RecordFramerate;
        }
        /// <summary>
        /// Every Top constant is a distance in pixels down from the top of the page that holds the
        /// control.
        /// </summary>
        const float PanelWidth = 700f;
        const float MaxToggleWidth = 590f;
        const float ToggleLabelLeft = 48f;
        const float ToggleLabelRight = 12f;
        const float ToggleHeight = 44f;
        const float WorldTop = 132f;
        const float ObserverTop = 176f;
        const float FolderTop = 112f;
        const float FramerateTop = 156f;
        const float HistoryTop = 200f;
        const float ExportButtonHeight = 65f;
        /// <summary>
        /// The one live instance, used by the static Harmony patch methods and by PrepareButton to
        /// register button labels; the constructor sets it before any UI is built.
        /// </summary>
        static NativeExportMenu active;
        readonly Func<View> read;
        readonly Action export;
        readonly Action openFolder, cancel, clearLogs, checkServer;
        readonly Action<bool> setAutomaticallyOpenFolder, setIncludeServer, setIncludeWorld, setObserveEwp;
        readonly Action<bool> setAutoClearLogs, setRecordFramerate;
        Toggle folderToggle, serverToggle, worldToggle, observerToggle, autoClearToggle, framerateToggle;
        /// <summary>
        /// Maps each created text to the function that produces its content, so RefreshLabels can
        /// rewrite every label when the menu is shown again.
        /// </summary>
        readonly Dictionary<TMP_Text, Func<string>> labels = new Dictionary<TMP_Text, Func<string>>();
        readonly Harmony harmony;
        Menu menu;
        Button entry, exportButton, folderButton, cancelButton, optionsButton, clearButton, backButton;
        GameObject panel, entryRow;
        RectTransform exportPage, optionsPage, exportBody;
        RectTransform recordingIndicator;
        UIGroupHandler panelGroup;
        /// <summary>
        /// layoutDirty and navigationDirty make Tick redo positions or gamepad links only after
        /// something changed; exportReady asks the next refocus to prefer the open-folder button.
        /// </summary>
        bool open, inOptions, menuWasVisible, navigationDirty, layoutDirty, exportReady;
        /// <summary>
        /// Null means no layout has been applied yet, so the next LayoutScope call always runs;
        /// BuildPanel resets it to null for a freshly built panel.
        /// </summary>
        bool? remoteLayout;
        /// <summary>
        /// Frame in which the panel last closed; -1 matches no frame, so nothing is suppressed
        /// before the first close.
        /// </summary>
        int closedFrame = -1;
        float footerHeight;
        SoftPanel backdrop;
        TMP_Text contentsText, statusText, archiveText, serverHint, observerHint, observerLabel, framerateHint, historyHint, clearStatus;
        TMP_Text[] exportLabels;
        bool disposed;

        /// <summary>
        /// Rewrites every registered text from its producer. Iterating over a copy lets destroyed
        /// texts be removed from the dictionary during the loop.
        /// </summary>
        void RefreshLabels()
        {
            foreach (var label in labels.ToArray()){
                if(label.Key) label.Key.text = label.Value();
                else labels.Remove(label.Key);
            }
        }

        internal bool Visible => open && panel && panel.activeInHierarchy;
        /// <summary>
        /// Set after an export finishes: when the export page is showing, the next refocus in Tick
        /// selects the folder button instead of the export button.
        /// </summary>
        internal void ExportReady()=>exportReady=Visible&&!inOptions;

        internal NativeExportMenu(Func<View> read, Action export, Action openFolder, Action cancel,
                                  Action clearLogs, Action checkServer, Action<bool> setAutomaticallyOpenFolder,
                                  Action<bool> setIncludeServer, Action<bool> setIncludeWorld,
                                  Action<bool> setObserveEwp, Action<bool> setAutoClearLogs,
                                  Action<bool> setRecordFramerate)
        { this.read = read; this.export = export;
          this.openFolder = openFolder; this.cancel = cancel;
          this.setAutomaticallyOpenFolder = setAutomaticallyOpenFolder;
          this.setIncludeServer = setIncludeServer; this.setIncludeWorld = setIncludeWorld;
          this.setObserveEwp = setObserveEwp; this.clearLogs = clearLogs;
          this.checkServer = checkServer; this.setAutoClearLogs = setAutoClearLogs;
          this.setRecordFramerate = setRecordFramerate;
          // Must be set before any button is built, because the static PrepareButton registers
          // labels only through active.
          active = this;
          harmony = new Harmony("com.alberel.valheimlogexporter.native-menu." + Guid.NewGuid().ToString("N"));
          try {
          harmony.Patch(AccessTools.Method(typeof(Menu),"Update"),
              prefix:new HarmonyMethod(typeof(NativeExportMenu),nameof(BeforeMenuUpdate))); // uses Menu's ZInput, not Unity Input
          harmony.Patch(AccessTools.Method(typeof(Menu),"UpdateNavigation"),
              postfix:new HarmonyMethod(typeof(NativeExportMenu),nameof(AfterNavigation)));
          harmony.Patch(AccessTools.Method(typeof(Menu),"Hide"),
              postfix:new HarmonyMethod(typeof(NativeExportMenu),nameof(AfterHide)));
          } catch { harmony.UnpatchOwn(); if(active==this)active=null; throw; }
        }

        /// <summary>
        /// Per-frame driver. It first follows the current Menu instance, installing or removing the
        /// entry when it changes. It then closes the panel if the menu is hidden. While the panel
        /// is open, it copies the View into every control and refreshes layout, navigation and
        /// focus as needed.
        /// </summary>
        internal void Tick()
        {
            if(disposed)return;
            var current=Menu.instance;
            // Turns a destroyed Unity object into a true null, so menu holds either a live menu or
            // null.
            if(!current)current=null;
            if(menu!=current){Remove();menu=current; if(menu)Install();}
            bool visible=menu&&menu.m_root.gameObject.activeInHierarchy;
            // Labels are refreshed only on the frame the menu becomes visible, not every frame.
            if(visible&&!menuWasVisible)RefreshLabels();
            menuWasVisible=visible;
            if(!menu||!panel)return;
            if(!visible){Close(false);return;}
            if(!open)return;
            var view=read();
            // The label differs for remote play; LayoutScope then measures this text to place the
            // recording light, so the label must be set first.
            observerLabel.text=view.IsRemote?"Record server EWP activity":"Record EWP activity";
            LayoutScope(view.IsRemote);
            contentsText.text=view.ChatWarning??"Save logs, project files, and chat across sessions.";
            // SetIsOnWithoutNotify keeps state coming from View from firing the setter callbacks
            // back into the exporter.
            folderToggle.SetIsOnWithoutNotify(view.AutomaticallyOpenFolder);
            serverToggle.SetIsOnWithoutNotify(view.IncludeServer);
            // The server toggle is shown only for remote play and is otherwise hidden.
            SetControl(serverToggle,!view.Busy&&view.CanIncludeServer,view.IsRemote);
            worldToggle.SetIsOnWithoutNotify(view.IncludeWorld);
            SetControl(worldToggle,!view.Busy&&view.CanIncludeWorld);
            autoClearToggle.SetIsOnWithoutNotify(view.AutoClearLogs);
            SetControl(autoClearToggle,!view.Busy&&!view.Clearing);
            framerateToggle.SetIsOnWithoutNotify(view.RecordFramerate);
            SetControl(framerateToggle,!view.Busy);
            observerToggle.SetIsOnWithoutNotify(view.ObserveEwp);
            SetControl(observerToggle,!view.Busy&&view.CanObserveEwp);
            recordingIndicator.gameObject.SetActive(view.Recording);
            SetLayoutText(serverHint,view.ServerHint);
            SetLayoutText(observerHint,view.ObserverHint);
            SetLayoutText(statusText,view.Status);
            // The last archive path is hidden while an export runs.
            SetLayoutText(archiveText,view.Exporting?"":view.LastArchive);
            SetLayoutText(clearStatus,view.ClearStatus);
            // Layout must run after all SetLayoutText calls, because text heights decide the
            // positions; the buttons below are then enabled against the final layout.
            if(layoutDirty)LayoutPanel();
            SetControl(exportButton,!view.Busy&&!view.Clearing&&view.Blocked==null);
            // The folder button is hidden during an export; the cancel button, which sits at the
            // same position, is shown only when cancelling is possible.
            SetControl(folderButton,view.CanOpenFolder,!view.Exporting);
            SetControl(cancelButton,view.CanCancel,view.CanCancel);
            SetControl(clearButton,view.CanClearLogs&&UnifiedPopup.IsAvailable());
            // The export button may hold several text objects; all get the same phase text:
            // exporting, finishing (busy but no longer exporting), or idle.
            foreach(var e in exportLabels)e.text=view.Exporting?"Exporting logs":view.Busy?"Finishing export":"Export logs";
            if(navigationDirty){LinkButtons();navigationDirty=false;}
            // Keeps gamepad focus inside the panel. When nothing is selected, or the selection is
            // outside the panel, inactive or disabled, focus moves to the first toggle on the
            // options page or to the best export control. exportReady is consumed whenever this
            // check runs.
            if(panelGroup.IsActive&&!UnifiedPopup.IsVisible()&&!TextInput.IsVisible()){
                var selected=EventSystem.current?EventSystem.current.currentSelectedGameObject:null;
                if(!selected||!selected.activeInHierarchy||!selected.transform.IsChildOf(panel.transform)
                   ||(selected.GetComponent<Selectable>()&&!selected.GetComponent<Selectable>().IsInteractable()))
                    if(inOptions)folderToggle.Select();else FocusExport(exportReady);exportReady=false;
            }
        }

        /// <summary>
        /// Clones the Settings row into a sibling placed right after it and turns the clone into
        /// the entry button. It returns quietly when the menu lacks its templates, and throws when
        /// the layout does not match the expected structure.
        /// </summary>
        void Install()
        {
            if(!menu.m_settingsButton||!menu.m_quitDialog||!menu.menuEntriesParent)return;
            if(!menu.menuEntriesParent.GetComponent<VerticalLayoutGroup>())
                throw new InvalidOperationException("The native pause-menu vertical layout is unavailable.");
            // Climbs from the Settings button to its ancestor that is a direct child of the
            // entries parent; a row with more than one button is rejected, because the clone must
            // hold exactly one.
            Transform row=menu.m_settingsButton.transform;
            while(row.parent&&row.parent!=menu.menuEntriesParent)row=row.parent;
            if(row.parent!=menu.menuEntriesParent||row.GetComponentsInChildren<Button>(true).Length!=1)
                throw new InvalidOperationException("The native Settings menu row could not be identified.");
            entryRow=UnityEngine.Object.Instantiate(row.gameObject,menu.menuEntriesParent,false);
            entryRow.name="ValheimLogExporterRow";
            // The clone stays inactive while its copied scripts are stripped and the button is
            // rewired, and is activated only once it is ready.
            entryRow.SetActive(false);
            StripScripts(entryRow);
            entry=entryRow.GetComponentInChildren<Button>(true);
            PrepareButton(entry,()=>"Log Exporter",Open);
            entryRow.transform.SetSiblingIndex(row.GetSiblingIndex()+1);
            entryRow.SetActive(true);
            // Forces the vertical layout to place the new row now rather than at the next layout
            // pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(menu.menuEntriesParent);
            AddEntryNavigation();
        }

        /// <summary>
        /// Builds the dialog once, as a sibling of the quit dialog under the menu canvas. It
        /// creates both pages, the shared Back button and the footer. It also sets a UIGroupHandler
        /// priority one above every group in the menu, so the panel takes input ahead of them.
        /// </summary>
        void BuildPanel()
        {
            var title=menu.m_quitDialog.GetComponentInChildren<TMP_Text>(true);
            var button=menu.m_settingsButton;
            if(!title||!button)throw new InvalidOperationException("Native export dialog templates are unavailable.");
            panel=new GameObject("ValheimLogExporterDialog",typeof(RectTransform));
            panel.SetActive(false);
            panel.layer=menu.m_quitDialog.gameObject.layer;
            panel.transform.SetParent(menu.m_quitDialog.parent,false);
            if(!panel.GetComponentInParent<Canvas>())
                throw new InvalidOperationException("The native menu canvas is unavailable.");
            backdrop=new SoftPanel(panel.AddComponent<Image>());
            var rect=panel.GetComponent<RectTransform>();
            rect.anchorMax=rect.anchorMin=new Vector2(0.5f,0.5f);
            rect.pivot=new Vector2(0.5f,0.5f);rect.anchoredPosition=Vector2.zero;
            // Height starts at zero; LayoutPanel sets the real height, and ExportPanelFit receives
            // the rect.
            rect.sizeDelta=new Vector2(PanelWidth,0);panel.AddComponent<ExportPanelFit>().Target=rect;
            exportPage=Section(panel.transform,"ExportPage");
            exportBody=Section(exportPage,"ExportBody");
            optionsPage=Section(panel.transform,"OptionsPage");
            var panelText=button.GetComponentInChildren<TMP_Text>(true);
            // Both pages get the Settings button's text as their first template and the quit
            // dialog's text as their second.
            BuildExportPage(panelText,title,button);
            BuildOptionsPage(panelText,title,button);
            optionsPage.gameObject.SetActive(false);
            // Back lives on the panel itself, not on a page, so it is present on both pages;
            // LayoutPanel moves it.
            backButton=PanelButton(panel.transform,button,"Back",()=>"Back",220,0,Back,215);
            var canvasGroup=panel.GetComponent<CanvasGroup>()??panel.AddComponent<CanvasGroup>();
            canvasGroup.alpha=1;canvasGroup.interactable=true;
            canvasGroup.blocksRaycasts=true;canvasGroup.ignoreParentGroups=true;
            panelGroup=panel.AddComponent<UIGroupHandler>();int priority=0;
            foreach(var group in menu.GetComponentsInChildren<UIGroupHandler>(true))
                priority=Math.Max(priority,group.m_groupPriority);
            panelGroup.m_groupPriority=priority+1;
            panelGroup.m_defaultElement=backButton.gameObject;
            // Reserved space under the content: the Back button's height plus 12 + 20 + 48 pixels
            // of padding, which also holds the footer text placed between 48 and 68 pixels above
            // the bottom.
            footerHeight=backButton.GetComponent<RectTransform>().rect.height+12+20+48;
            var footer=AddText(panel.transform,title,"Version",()=>ExportPlugin.PluginVersion,14,0,20);
            footer.rectTransform.anchorMin=new Vector2(0,0);footer.rectTransform.anchorMax=new Vector2(1,0);
            footer.rectTransform.offsetMin=new Vector2(55,48);
            footer.rectTransform.offsetMax=new Vector2(-55,68);
            // Forces LayoutScope to reposition the new toggles on the next Tick.
            remoteLayout=null;
        }

        /// <summary>
        /// Creates the export page. The server and world toggles both start at WorldTop, and
        /// LayoutScope later moves the world toggle down when the server toggle is shown. Controls
        /// that must shift together when the server row appears go into exportBody.
        /// </summary>
        void BuildExportPage(TMP_Text title, TMP_Text text, Button button)
        {
            AddText(exportPage,title,"Title",()=>"Valheim Log Exporter",31,27,42);
            contentsText=AddText(exportPage,text,"Contents",()=>"",18,75,32);
            serverToggle=BuildToggle(exportPage,"IncludeServer","Include server logs",WorldTop,setIncludeServer);
            worldToggle=BuildToggle(exportPage,"IncludeWorld","Save and include world",WorldTop,setIncludeWorld);
            serverHint=OptionNote(exportPage,text,"ServerHint",()=>"",36);
            observerToggle=BuildToggle(exportBody,"ObserveEwp","Record EWP activity",ObserverTop,setObserveEwp);
            observerLabel=ToggleLabel(observerToggle);
            // Red dot shown next to the observer label while recording; it is anchored to the
            // toggle's left-middle edge, and LayoutScope sets its x position.
            var recording=new GameObject("RecordingLight",typeof(RectTransform),typeof(RecordingLight)){layer=panel.layer};
            recording.transform.SetParent(observerToggle.transform,false);
            var light=recording.GetComponent<RecordingLight>();
            light.color=new Color(0.85f,0.27f,0.24f);light.raycastTarget=false;
            recordingIndicator=light.rectTransform;
            recordingIndicator.anchorMin=recordingIndicator.anchorMax=new Vector2(0,.5f);
            recordingIndicator.sizeDelta=new Vector2(13,13);recording.SetActive(false);
            observerHint=OptionNote(exportBody,text,"ObserverHint",()=>"",55);
            exportButton=PanelButton(exportBody,button,"Export",()=>"Export logs",0,0,export,410,ExportButtonHeight);
            exportLabels=exportButton.GetComponentsInChildren<TMP_Text>(true);
            foreach(var label in exportLabels)label.fontSize=32;
            // Tinted backing placed behind the export button's other children.
            PanelImage(exportButton.transform,"ExportBacking",new Color(1,.66f,.2f,.12f)).transform.SetAsFirstSibling();
            statusText=AddText(exportBody,text,"Result",()=>"",20,0,32);
            archiveText=AddText(exportBody,text,"LastArchive",()=>"",16,0,34);
            // The folder and cancel buttons share one position; Tick shows only one of them at a
            // time.
            folderButton=PanelButton(exportBody,button,"OpenFolder",()=>"Open folder",-220,0,openFolder,215);
            cancelButton=PanelButton(exportBody,button,"CancelExport",()=>"Cancel export",-220,0,cancel,215);
            optionsButton=PanelButton(exportBody,button,"Options",()=>"Options",0,0,()=>ShowOptions(true),215);
        }

        /// <summary>
        /// Creates the options page. The three toggles are first centred with one common width;
        /// LayoutOptions later moves the auto-clear toggle below the framerate hint.
        /// </summary>
        void BuildOptionsPage(TMP_Text title, TMP_Text text, Button button)
        {
            AddText(optionsPage,title,"Title",()=>"Export options",31,27,42);
            folderToggle=BuildToggle(optionsPage,"OpenFolder","Open folder after export",FolderTop,setAutomaticallyOpenFolder);
            framerateToggle=BuildToggle(optionsPage,"RecordFramerate","Record framerate dips",FramerateTop,setRecordFramerate);
            autoClearToggle=BuildToggle(optionsPage,"AutoClear","Auto-clear local diagnostics",HistoryTop,setAutoClearLogs);
            CenterToggles(folderToggle,framerateToggle,autoClearToggle);
            framerateHint=OptionNote(optionsPage,text,"FramerateHint",()=>"Turning this off clears this session's FPS recording.",48);
            historyHint=OptionNote(optionsPage,text,"AutoClearHint",()=>"Clears finished diagnostics once saved in two exports. Keeps chat.",48);
            clearButton=PanelButton(optionsPage,button,"ClearLogs",()=>"Clear exported local diagnostics",0,0,ConfirmClear,520);
            clearStatus=AddText(optionsPage,text,"ClearStatus",()=>"",17,0,58);
        }

        /// <summary>
        /// Creates an empty child that stretches to fill its parent exactly.
        /// </summary>
        RectTransform Section(Transform parent,string name)
        {
            var go=new GameObject(name,typeof(RectTransform)){layer=panel.layer};
            go.transform.SetParent(parent,false);
            var rect=go.GetComponent<RectTransform>();
            rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;
            rect.offsetMin=rect.offsetMax=Vector2.zero;
            return rect;
        }

        /// <summary>
        /// Repositions the export-page toggles when the play mode switches between local and
        /// remote. When remote, the world toggle moves one toggle height down (132 to 176) to make
        /// room for the server toggle, and the three toggles share one width. It does nothing while
        /// the mode stays the same.
        /// </summary>
        void LayoutScope(bool remote)
        {
            if(remote==remoteLayout)return;
            remoteLayout=remote;
            worldToggle.transform.GetComponent<RectTransform>().anchoredPosition=
                new Vector2(0,-(WorldTop+(remote?ToggleHeight:0)));
            if(remote)CenterToggles(serverToggle,worldToggle,observerToggle);
            else CenterToggles(worldToggle,observerToggle);
            // Places the light 15 px past the end of the label text: for a 210.4 px label, x = 48
            // + 211 + 15 = 274.
            recordingIndicator.anchoredPosition=new Vector2(ToggleLabelLeft+
                Mathf.Ceil(observerLabel.preferredWidth)+15,0);
            layoutDirty=true;
        }

        /// <summary>
        /// Null counts as empty; layout is marked dirty only when the text actually changes, so a
        /// steady state causes no relayout.
        /// </summary>
        void SetLayoutText(TMP_Text text,string value)
        {
            value=value??"";
            if(text.text==value)return;
            text.text=value;layoutDirty=true;
        }

        /// <summary>
        /// Lays out whichever page is showing and sizes the panel to its content plus the footer.
        /// The Back button sits at x 220 beside Options on the export page, and centred on the
        /// options page.
        /// </summary>
        void LayoutPanel()
        {
            float contentHeight=inOptions?LayoutOptions():LayoutExport();
            PositionButton(backButton.transform.GetComponent<RectTransform>(),inOptions?0:220,contentHeight);
            panel.transform.GetComponent<RectTransform>().sizeDelta=
                new Vector2(PanelWidth,contentHeight+footerHeight);
            layoutDirty=false;
        }

        /// <summary>
        /// Stacks the export page from the top and returns its content height. When remote,
        /// exportBody moves down by one toggle height plus the server hint (with an 8 px gap when
        /// the hint is present). Worked case, local play with empty texts: buttonTop = 198 + 18 =
        /// 216; status at 216 + 65 + 6 = 287 with a 32 px minimum height, so the archive line is at
        /// 319; the action row is at 319 + 0 + 12 = 331.
        /// </summary>
        float LayoutExport()
        {
            float topArea=0;
            if(remoteLayout==true){
                float heading=202f;
                float hintHeight=PlaceText(serverHint,heading,0);
                topArea=ToggleHeight+(hintHeight==0?0:hintHeight+8);
            }
            // Moving the whole body keeps the observer toggle, hint, buttons and texts in their
            // relative positions below the optional server row.
            exportBody.anchoredPosition=new Vector2(0,-topArea);
            float observerTop=198f;
            float noteHeight=PlaceText(observerHint,observerTop+4,0);
            float buttonTop=observerTop+18+(noteHeight==0?0:noteHeight+4);
            PositionButton(exportButton.transform.GetComponent<RectTransform>(),0,buttonTop);
            float statusTop=buttonTop+ExportButtonHeight+6;
            float archiveTop=statusTop+PlaceText(statusText,statusTop,32);
            float actionTop=archiveTop+PlaceText(archiveText,archiveTop,0)+12;
            PositionButton(folderButton.transform.GetComponent<RectTransform>(),-220,actionTop);
            PositionButton(cancelButton.transform.GetComponent<RectTransform>(),-220,actionTop);
            PositionButton(optionsButton.transform.GetComponent<RectTransform>(),0,actionTop);
            // topArea is added back because positions inside exportBody are measured from the
            // body's own shifted top.
            return actionTop+topArea;
        }

        /// <summary>
        /// Places the auto-clear toggle below the framerate hint, then its hint, the clear button
        /// and its status, and returns the content height. Example: a 24 px framerate hint puts the
        /// toggle at 200 + 24 + 8 = 232 and its hint at 232 + 26 = 258.
        /// </summary>
        float LayoutOptions()
        {
            float autoClearTop=HistoryTop+PlaceText(framerateHint,182,0)+8;
            autoClearToggle.transform.GetComponent<RectTransform>().anchoredPosition=
                new Vector2(0,-autoClearTop);
            float historyHintTop=autoClearTop+22+4;
            float clearTop=historyHintTop+PlaceText(historyHint,historyHintTop,0)+14;
            var clearRect=clearButton.transform.GetComponent<RectTransform>();
            PositionButton(clearRect,0,clearTop);
            float statusTop=clearTop+clearRect.rect.height+6;
            return statusTop+PlaceText(clearStatus,statusTop,28)+12;
        }

        /// <summary>
        /// Sets a top-anchored text's vertical span to start at top and returns the height it
        /// takes: minHeight when empty, otherwise at least the measured height rounded up plus 4. A
        /// 37.2 px measurement gives 38 + 4 = 42.
        /// </summary>
        static float PlaceText(TMP_Text text,float top,float minHeight=0)
        {
            float height=string.IsNullOrEmpty(text.text)?minHeight:Mathf.Max(minHeight,Mathf.Ceil(text.preferredHeight)+4);
            var rect=text.rectTransform;
            rect.offsetMin=new Vector2(rect.offsetMin.x,-top-height);
            rect.offsetMax=new Vector2(rect.offsetMax.x,-top);
            return height;
        }

        /// <summary>
        /// Relies on the naming rule in BuildToggle, where each label is named after its toggle
        /// plus "Label".
        /// </summary>
        static TMP_Text ToggleLabel(Toggle toggle)=>
            toggle.transform.Find(toggle.name+"Label").GetComponent<TMP_Text>();

        /// <summary>
        /// Gives all the toggles one width, fitted to the widest label plus 48 px of left margin
        /// for the checkbox and 12 px on the right, capped at 590. A widest label of 250.3 gives
        /// 251 + 60 = 311. The shared width lines up the checkboxes under each other.
        /// </summary>
        static void CenterToggles(params Toggle[] toggles)
        {
            float textWidth=toggles.Max(toggle=>ToggleLabel(toggle).preferredWidth);
            float width=Mathf.Min(MaxToggleWidth,
                Mathf.Ceil(textWidth)+ToggleLabelLeft+ToggleLabelRight);
            foreach(var toggle in toggles)
                toggle.transform.GetComponent<RectTransform>().sizeDelta=
                    new Vector2(width,ToggleHeight);
        }

        /// <summary>
        /// Creates a 16-point hint text aligned to its top, so longer hints grow downward.
        /// </summary>
        TMP_Text OptionNote(Transform parent,TMP_Text template,string name,Func<string> content,float height)
        {
            return AddText(parent,template,name,content,16,0,height,TextAlignmentOptions.Top);
        }

        Image PanelImage(Transform parent,string name,Color color)
        {
            var go=new GameObject(name,typeof(RectTransform),typeof(Image)){layer=panel.layer};
            go.transform.SetParent(parent,false);
            var rect=go.GetComponent<RectTransform>();
            rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;
            rect.offsetMin=rect.offsetMax=Vector2.zero;
            var image=go.GetComponent<Image>();image.color=color;image.raycastTarget=false;
            return image;
        }

        /// <summary>
        /// Clones the first checkbox in the menu's settings prefab that has both a check graphic
        /// and a target graphic. It removes the clone's own texts, layout and copied scripts, and
        /// moves the box and check graphics to the left edge at x 20. It then adds a clear hit area
        /// covering the whole row and a new label to the right of the box.
        /// </summary>
        Toggle BuildToggle(Transform parent,string name,string caption,float top,Action<bool> changed)
        {
            var native=menu.m_settingsPrefab?menu.m_settingsPrefab.GetComponentsInChildren<Toggle>(true)
                .FirstOrDefault(t=>t.graphic&&t.targetGraphic):null;
            if(!native)throw new InvalidOperationException("Native settings checkbox template is unavailable.");
            var toggle=UnityEngine.Object.Instantiate(native,parent,false);
            // A fresh event drops listeners copied from the template; the clone stays inactive
            // until it is rewired.
            toggle.name=name;toggle.gameObject.SetActive(false);toggle.onValueChanged=new Toggle.ToggleEvent();
            toggle.group=null;StripScripts(toggle.gameObject);
            foreach(var fitter in toggle.GetComponentsInChildren<ContentSizeFitter>(true))fitter.enabled=false;
            foreach(var layout in toggle.GetComponentsInChildren<LayoutGroup>(true))layout.enabled=false;
            foreach(var text in toggle.GetComponentsInChildren<TMP_Text>(true))text.gameObject.SetActive(false);
            var visuals=new[]{toggle.targetGraphic,toggle.graphic}.Distinct().ToArray();
            // Sizes are read before reparenting, because changing anchors would change the
            // computed rect sizes.
            var sizes=visuals.Select(g=>new Vector2(g.rectTransform.rect.width,g.rectTransform.rect.height)).ToArray();
            var rect=toggle.GetComponent<RectTransform>();
            rect.anchorMin=rect.anchorMax=new Vector2(.5f,1);rect.pivot=new Vector2(.5f,.5f);
            rect.sizeDelta=new Vector2(MaxToggleWidth,ToggleHeight);
            rect.anchoredPosition=new Vector2(0,-top);rect.localScale=Vector3.one;
            for(int i=0;i<visuals.Length;i++){
                var graphic=visuals[i];var visual=graphic.rectTransform;
                // A graphic on the toggle's own root is left where it is, since it cannot be
                // reparented to itself.
                if(visual==rect)continue;
                visual.SetParent(rect,false);
                visual.anchorMin=visual.anchorMax=new Vector2(0,.5f);
                visual.pivot=new Vector2(.5f,.5f);
                visual.sizeDelta=sizes[i];visual.anchoredPosition=new Vector2(20,0);
                // Visual graphics stop catching raycasts, so clicks reach the full-row hit area
                // behind them.
                graphic.raycastTarget=false;
            }
            var hit=new GameObject("ExportToggleHitArea",typeof(RectTransform),typeof(Image),typeof(LayoutElement)){layer=panel.layer};
            hit.transform.SetParent(rect,false);hit.transform.SetAsFirstSibling();
            var hitRect=hit.GetComponent<RectTransform>();
            hitRect.anchorMin=Vector2.zero;hitRect.anchorMax=Vector2.one;
            hitRect.offsetMin=hitRect.offsetMax=Vector2.zero;
            var hitImage=hit.GetComponent<Image>();
            hitImage.color=Color.clear;hitImage.raycastTarget=true;
            hit.GetComponent<LayoutElement>().ignoreLayout=true;
            // Keeps the fully transparent image from being culled while it serves as the hit area.
            hitImage.canvasRenderer.cullTransparentMesh=false;
            var label=AddText(rect,menu.m_quitDialog.GetComponentInChildren<TMP_Text>(true),
                name+"Label",()=>caption,18,0,ToggleLabelLeft,TextAlignmentOptions.MidlineLeft);
            var labelRect=label.rectTransform;
            labelRect.anchorMin=Vector2.zero;labelRect.anchorMax=Vector2.one;
            // The label fills the row from 48 px in from the left, clear of the checkbox, to 12 px
            // from the right; with wrapping off, CenterToggles can use its single-line width.
            labelRect.offsetMin=new Vector2(ToggleLabelLeft,0);labelRect.offsetMax=new Vector2(-ToggleLabelRight,0);
            label.textWrappingMode=TextWrappingModes.NoWrap;
            foreach(var group in toggle.GetComponentsInChildren<CanvasGroup>(true)){
                group.alpha=1;group.interactable=true;group.blocksRaycasts=true;
            }
            toggle.enabled=true;toggle.interactable=true;
            toggle.onValueChanged.AddListener(value=>changed(value));
            toggle.gameObject.SetActive(true);
            return toggle;
        }

        /// <summary>
        /// Clones a text template, strips its scripts and registers content so RefreshLabels can
        /// rewrite it. It anchors the text across the parent's top with 55 px side margins, from
        /// top down to top + height. Rich text is off, so status strings are shown literally.
        /// </summary>
        TMP_Text AddText(Transform parent,TMP_Text template,string name,Func<string> content,float size,float top,float height,
            TextAlignmentOptions align=TextAlignmentOptions.Center)
        {
            var text=UnityEngine.Object.Instantiate(template,parent,false);
            text.name=name;StripScripts(text.gameObject);text.enabled=true;
            text.gameObject.SetActive(true);
            foreach(var fitter in text.GetComponentsInChildren<ContentSizeFitter>(true))fitter.enabled=false;
            labels[text]=content;text.text=content();
            text.fontSize=size;text.enableAutoSizing=false;text.alignment=align;
            text.textWrappingMode=TextWrappingModes.Normal;text.overflowMode=TextOverflowModes.Overflow;
            text.raycastTarget=false;text.richText=false;
            var rect=text.rectTransform;rect.anchorMin=new Vector2(0,1);rect.anchorMax=new Vector2(1,1);
            rect.pivot=new Vector2(.5f,1);rect.offsetMin=new Vector2(55,-top-height);rect.offsetMax=new Vector2(-55,-top);
            rect.localScale=Vector3.one;return text;
        }

        /// <summary>
        /// Clones a button, gives it the requested width (or the template's height), and positions
        /// it horizontally centred, offset by x, with its top edge at top.
        /// </summary>
        Button PanelButton(Transform parent, Button source, string name, Func<string> label, float x, float top, Action action, float width, float? height = null)
        {
            var sourceRect=source.GetComponent<RectTransform>();
            var button=CloneButton(source,parent,name,label,action);
            var fitter=button.GetComponent<ContentSizeFitter>();if(fitter)fitter.enabled=false;
            var rect=button.GetComponent<RectTransform>();
            rect.anchorMax=rect.anchorMin=new Vector2(.5f,1);
            rect.sizeDelta=new Vector2(width,height??sourceRect.rect.height);rect.localScale=Vector3.one;
            PositionButton(rect,x,top);
            return button;
        }

        /// <summary>
        /// Converts a top-edge offset into anchoredPosition for any pivot when the anchors are at
        /// the top centre. With the default centre pivot and a 65 px height, top 216 gives y = -216
        /// - 32.5 = -248.5.
        /// </summary>
        static void PositionButton(RectTransform rect,float x,float top)=>rect.anchoredPosition=
            new Vector2(x+(rect.pivot.x-.5f)*rect.sizeDelta.x,
                        -top-(1-rect.pivot.y)*rect.sizeDelta.y);

        /// <summary>
        /// The clone stays inactive until its scripts are stripped and it is rewired; PrepareButton
        /// activates it.
        /// </summary>
        static Button CloneButton(Button source,Transform parent,string name,Func<string> label,Action action)
        {
            var clone=UnityEngine.Object.Instantiate(source,parent,false);
            clone.name=name;clone.gameObject.SetActive(false);StripScripts(clone.gameObject);
            PrepareButton(clone,label,action);return clone;
        }

        /// <summary>
        /// Rewires a cloned button: it replaces onClick so only the given action runs, and forces
        /// inner canvas groups visible and interactive. It turns off raycasts on every graphic and
        /// adds a clear full-size hit image as the first child, so the whole rect is clickable.
        /// Each label is registered with the active instance and set to a single line.
        /// </summary>
        static void PrepareButton(Button button,Func<string> label,Action action)
        {
            button.onClick=new Button.ButtonClickedEvent();
            button.onClick.AddListener(()=>action());
            foreach(var group in button.GetComponentsInChildren<CanvasGroup>(true)){group.alpha=1;
                group.interactable=true;group.blocksRaycasts=true;}
            foreach(var graphic in button.GetComponentsInChildren<Graphic>(true))graphic.raycastTarget=false;
            var hit=new GameObject("ExportHitArea",typeof(RectTransform),
                typeof(Image),typeof(LayoutElement));
            hit.layer=button.gameObject.layer;
            hit.transform.SetParent(button.transform,false);
            hit.transform.SetAsFirstSibling();
            var rect=hit.GetComponent<RectTransform>();
            rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;
            rect.offsetMin=rect.offsetMax=Vector2.zero;
            var image=hit.GetComponent<Image>();image.color=Color.clear;
            // A threshold of 0 makes every pixel of the clear image count as a hit.
            image.raycastTarget=true;image.alphaHitTestMinimumThreshold=0;
            hit.GetComponent<LayoutElement>().ignoreLayout=true;
            image.canvasRenderer.cullTransparentMesh=false;
            button.interactable=true;button.gameObject.SetActive(true);
            foreach(var text in button.GetComponentsInChildren<TMP_Text>(true)){
                if(active!=null)active.labels[text]=label;
                text.text=label();text.textWrappingMode=TextWrappingModes.NoWrap;
            }
        }

        /// <summary>
        /// Removes every behaviour copied from a template except the visual, layout, masking and
        /// selection components the clone needs. Each one is disabled first, because Destroy takes
        /// effect only at the end of the frame.
        /// </summary>
        static void StripScripts(GameObject target)
        {
            foreach(var behaviour in target.GetComponentsInChildren<Behaviour>(true)) {
                if(behaviour is Graphic||behaviour is Button||behaviour is Toggle||behaviour is Animator
                   ||behaviour is ButtonSfx||behaviour is ButtonTextColor
                   ||behaviour is LayoutGroup||behaviour is LayoutElement||behaviour is ContentSizeFitter
                   ||behaviour is CanvasGroup||behaviour is Canvas||behaviour is GraphicRaycaster
                   ||behaviour is Mask||behaviour is RectMask2D)continue;
                behaviour.enabled=false;UnityEngine.Object.Destroy(behaviour);
            }
        }

        /// <summary>
        /// Asks for confirmation before clearing, only from the options page with the button usable
        /// and no popup already showing. The popup is popped before clearLogs runs. Declining
        /// returns focus to the clear button if it is still usable.
        /// </summary>
        void ConfirmClear()
        {
            if(!inOptions||!clearButton.interactable||!UnifiedPopup.IsAvailable()
                || UnifiedPopup.IsVisible())return;
            UnifiedPopup.Push(new YesNoPopup("Clear exported local diagnostics?",
                "Clears finished local diagnostics already saved in a ZIP, including EWP activity recordings.\n"+
                "Keeps chat, server logs, saved ZIPs, and files written by EWP's log: rules.",
                ()=>{UnifiedPopup.Pop();clearLogs();},
                ()=>{UnifiedPopup.Pop();if(Visible && inOptions && clearButton.interactable)clearButton.Select();},false,true));
        }

        /// <summary>
        /// Switches pages and marks layout and navigation for rebuilding. Focus moves only while
        /// the panel is open, because during Open focus is chosen later by FocusExport.
        /// </summary>
        void ShowOptions(bool show)
        {
            if(inOptions==show)return;inOptions=show;
            exportPage.gameObject.SetActive(!show);optionsPage.gameObject.SetActive(show);
            layoutDirty=true;navigationDirty=true;
            if(open){if(show)folderToggle.Select();else optionsButton.Select();}
        }

        /// <summary>
        /// Cancel goes from the options page back to the export page, and from the export page
        /// closes the panel back to the pause menu.
        /// </summary>
        void Back()
        {
            if(inOptions){ShowOptions(false);return;}
            Close(true);
        }

        /// <summary>
        /// Opens only from a visible pause menu dialog. The panel is built on first use; if
        /// building fails, the partial panel is removed and a warning is logged instead of
        /// throwing. The native dialog is hidden, the panel moved last so it draws on top, and Tick
        /// runs before FocusExport so the buttons' enabled states are current when focus is picked.
        /// </summary>
        void Open()
        {
            if(open||!menu||!menu.m_menuDialog.gameObject.activeSelf)return;
            if(!panel)
                try { BuildPanel(); }
                catch(Exception error) { RemovePanel(); Debug.LogWarning(
                    "Log Exporter could not open its window: "+error.Message);return;}
            RefreshLabels();ShowOptions(false);navigationDirty=true;layoutDirty=true;open=true;
            menu.m_menuDialog.gameObject.SetActive(false);
            panel.SetActive(true);panel.transform.SetAsLastSibling();checkServer();Tick();FocusExport();
        }

        /// <summary>
        /// Picks the initial focus: the folder button right after an export when it is usable,
        /// otherwise cancel, export, folder, and finally Back, which is always there.
        /// </summary>
        void FocusExport(bool exportJustSaved=false)
        {
            bool canOpenFolder=folderButton.gameObject.activeInHierarchy&&folderButton.IsInteractable();
            if(exportJustSaved&&canOpenFolder){folderButton.Select();return;}
            if(cancelButton.gameObject.activeInHierarchy&&cancelButton.IsInteractable())cancelButton.Select();
            else if(exportButton.interactable)exportButton.Select();
            else if(canOpenFolder)folderButton.Select();
            else backButton.Select();
        }

        /// <summary>
        /// Hides the panel and records the frame, so Menu.Update is skipped for the rest of that
        /// frame. With restore, the native dialog is shown again and the entry reselected, but only
        /// if the pause menu is still visible.
        /// </summary>
        void Close(bool restore)
        {
            if(!open)return;
            open=false;exportReady=false;closedFrame=Time.frameCount;
            if(panel)panel.SetActive(false);
            if(restore&&menu&&menu.m_root.gameObject.activeInHierarchy)
            {
                menu.m_menuDialog.gameObject.SetActive(true);
                if(entry)entry.Select();
            }
        }

        /// <summary>
        /// Harmony prefix on Menu.Update; returning false skips the original. It skips the frame
        /// the panel closed, so the same cancel press does not also act on the pause menu. It
        /// closes the panel if the menu hid or the game is shutting down. While a popup or text
        /// input is open, input goes to the menu as usual. Escape, gamepad B or the menu button
        /// means Back, and the original is skipped.
        /// </summary>
        static bool BeforeMenuUpdate(Menu __instance)
        {
            var dialog=active;
            if(dialog==null||dialog.menu!=__instance)return true;
            if(dialog.closedFrame==Time.frameCount)return false;
            if(!dialog.open)return true;
            if(!__instance.m_root.gameObject.activeInHierarchy
                   ||(Game.instance&&Game.instance.IsShuttingDown())){dialog.Close(false);return true;}
                if(UnifiedPopup.IsVisible()||TextInput.IsVisible())return true;
                bool cancel=ZInput.GetKeyDown(KeyCode.Escape,true)||ZInput.GetButtonDown("JoyButtonB")
                    ||ZInput.GetButtonDown("JoyMenu");
                if(!cancel)return true;
                dialog.Back();
                return false;
        }

        /// <summary>
        /// Harmony postfix: whenever the menu rebuilds its navigation, the entry is spliced back in
        /// below Settings.
        /// </summary>
        static void AfterNavigation(Menu __instance)
        {
            if(active!=null&&active.menu==__instance)active.AddEntryNavigation();
        }

        static void AfterHide(Menu __instance)
        {
            if(active!=null&&active.menu==__instance)active.Close(false);
        }

        /// <summary>
        /// Links Settings, then the entry, then whatever Settings used to lead down to. It does
        /// nothing if Settings already points down to the entry, so repeated calls are harmless.
        /// </summary>
        void AddEntryNavigation()
        {
            if(!entry||!menu.m_settingsButton)return;
            var settings=menu.m_settingsButton;
            var previous=settings.navigation.selectOnDown;
            if(previous==entry)return;
            var entryNav=entry.navigation;
            entryNav.mode=Navigation.Mode.Explicit;
            entryNav.selectOnUp=settings;entryNav.selectOnDown=previous;
            entry.navigation=entryNav;
            var settingsNav=settings.navigation;settingsNav.selectOnDown=entry;
            settings.navigation=settingsNav;
            if(previous){var nav=previous.navigation;nav.selectOnUp=entry;previous.navigation=nav;}
        }

        /// <summary>
        /// Shows or hides a control and sets whether it can be used. Only a real change marks
        /// navigation for relinking.
        /// </summary>
        void SetControl(Selectable control,bool enabled,bool visible=true)
        {
            if(control.interactable==enabled&&control.gameObject.activeSelf==visible)return;
            control.gameObject.SetActive(visible);control.interactable=enabled;
            navigationDirty=true;
        }

        /// <summary>
        /// Builds explicit gamepad links over a fixed row order covering both pages; controls that
        /// are missing, hidden (including the other page's) or disabled are dropped. Left and right
        /// wrap within a row. Up and down go to the nearest non-empty row in that direction,
        /// wrapping past the ends, and pick its control with the closest x position. On the export
        /// page, down from Back (x 220) wraps to the first usable toggle.
        /// </summary>
        void LinkButtons()
        {
            var rows=new List<Selectable>[]{new List<Selectable>{serverToggle},
                new List<Selectable>{worldToggle},new List<Selectable>{observerToggle},
                new List<Selectable>{exportButton},new List<Selectable>{folderToggle},
                new List<Selectable>{framerateToggle},new List<Selectable>{autoClearToggle},
                new List<Selectable>{clearButton},new List<Selectable>{folderButton,cancelButton,optionsButton,backButton}};
            foreach(var row in rows)row.RemoveAll(s=>!s||!s.gameObject.activeInHierarchy||!s.IsInteractable());
            for(int r=0;r<rows.Length;r++)for(int c=0;c<rows[r].Count;c++){var row=rows[r];
                var control=row[c];var nav=control.navigation;
                nav.mode=Navigation.Mode.Explicit;
                nav.selectOnLeft=row[(c+row.Count-1)%row.Count];nav.selectOnRight=row[(c+1)%row.Count];
                for(int dir=-1;dir<=1;dir+=2){
                    var best=control;float bestDistance=float.MaxValue;
                    for(int distance=1;distance<rows.Length;distance++){
                        var other=rows[(r+dir*distance+rows.Length)%rows.Length];
                        // Empty rows are skipped; the search stops at the first non-empty row, so
                        // links never jump further than needed.
                        if(other.Count==0)continue;
                        foreach(var candidate in other){
                            float offset=Math.Abs(candidate.GetComponent<RectTransform>().anchoredPosition.x
                                -control.GetComponent<RectTransform>().anchoredPosition.x);
                            if(offset>=bestDistance)continue;
                            bestDistance=offset;best=candidate;
                        }
                        break;
                    }
                    // If every other row is empty, the control links to itself.
                    if(dir<0)nav.selectOnUp=best;else nav.selectOnDown=best;
                }control.navigation=nav;
            }
        }

        /// <summary>
        /// Tears down everything tied to the current menu. It closes with restore and, before
        /// destroying the row, rejoins the controls above and below the entry. Selection moves up
        /// if the entry was focused. The row is deactivated first, because Destroy takes effect
        /// only at the end of the frame.
        /// </summary>
        void Remove()
        {
            Close(true);
            if(entry)
            {
                var up=entry.navigation.selectOnUp;var down=entry.navigation.selectOnDown;
                if(up)if(up.navigation.selectOnDown==entry){var nav=up.navigation;nav.selectOnDown=down;up.navigation=nav;}
                if(down)if(down.navigation.selectOnUp==entry){var nav=down.navigation;nav.selectOnUp=up;down.navigation=nav;}
                if(EventSystem.current&&EventSystem.current.currentSelectedGameObject==entry.gameObject&&up)up.Select();
                entryRow.SetActive(false);
                UnityEngine.Object.Destroy(entryRow);
            }
            RemovePanel();
            // Clearing menuWasVisible makes the next Tick refresh labels as soon as a menu shows
            // again.
            labels.Clear();menuWasVisible=false;
            entry=null;entryRow=null;
            if(menu&&menu.menuEntriesParent)
                LayoutRebuilder.ForceRebuildLayoutImmediate(menu.menuEntriesParent);
        }

        /// <summary>
        /// Destroys the panel and resets page state, so the next Open builds a fresh panel. It is
        /// also used to discard a partly built panel.
        /// </summary>
        void RemovePanel()
        {
            if(panel){panel.SetActive(false);UnityEngine.Object.Destroy(panel);}
            panel=null;panelGroup=null;inOptions=false;observerLabel=null;exportLabels=null;
            if(backdrop!=null)backdrop.Dispose();backdrop=null;
        }

        /// <summary>
        /// Removes this menu's patches, by its own id so a newer menu keeps its hooks, before
        /// tearing down the UI, so no menu callback runs against a half-removed instance; repeated
        /// calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if(disposed)return;disposed=true;harmony.UnpatchOwn();Remove();
            if(active==this)active=null;
        }
    }
}
