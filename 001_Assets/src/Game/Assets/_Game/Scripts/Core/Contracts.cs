/*
 * Declares the interfaces through which game code reaches key input, the display, a lobby, a
 * preferences store, range audio cues, tickers, modals and menu pages without naming a concrete
 * type. No implementation is written here. Several interfaces carry types from the neighbouring
 * enum file across their boundary, such as SoundId.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    public interface IBoundKeyReader
    {
        /// <summary>
        /// Held and Pressed both take an action name string rather than a key code, so callers can
        /// ask about an action without knowing which physical key it is bound to.
        /// </summary>
        bool Held(string action);
        bool Pressed(string action);
    }

    public interface IDisplayDriver
    {
        int DesktopWidth { get; }
        int DesktopHeight { get; }
        RefreshRate DesktopRefresh { get; }
        Resolution[] Resolutions { get; }
        int WindowWidth { get; }
        int WindowHeight { get; }
        FullScreenMode WindowMode { get; }
        /// <summary>
        /// SetResolution takes Unity's FullScreenMode and RefreshRate, the same types the read-only
        /// properties above report, so a mode that was read can be passed back unchanged.
        /// </summary>
        void SetResolution(int width, int height, FullScreenMode mode, RefreshRate refresh);
    }

    public interface IHudPreview
    {
        string PreviewKey { get; }
        /// <summary>
        /// The pose is passed with in, so it goes by read-only reference and the implementation
        /// cannot reassign the caller's value.
        /// </summary>
        void Preview(in HudPose pose, float tSeconds);
    }

    public interface ILobbySource
    {
        bool IsHost { get; }
        /// <summary>
        /// Seats is typed as IReadOnlyList, so a consumer of this interface can count and index
        /// seats but cannot add or remove them through it.
        /// </summary>
        IReadOnlyList<Solrivio.Game.Net.NetSession.LobbySeat> Seats { get; }
        int LocalSeatId { get; }
        int Bots { get; }
        string Map { get; }
        string Mode { get; }
        Solrivio.Sim.Net.LobbyRules Rules { get; }
        bool AllReady { get; }
        bool Started { get; }
        bool LocalReady { get; }
        string Status { get; }
        string LanAddress { get; }
        string PublicAddress { get; }
        string JoinedAddress { get; }
        /// <summary>
        /// Changed carries no arguments, so a handler has to re-read whichever properties it needs.
        /// While a handler stays subscribed, its target object stays reachable.
        /// </summary>
        event Action Changed;
        void SetReady(bool ready);
        void RequestClass(int classIndex);
        void RequestTeam(int team);
        void UpdateHostSettings(string map, string mode, int bots, int classIndex);
        void StartMatch();
        void Leave();
    }

    public interface IPrefsStore
    {
        bool HasKey(string key);
        /// <summary>
        /// Every getter takes a fallback beside the key. Save is a separate call from the setters.
        /// </summary>
        int GetInt(string key, int fallback);
        float GetFloat(string key, float fallback);
        string GetString(string key, string fallback);
        void SetInt(string key, int value);
        void SetFloat(string key, float value);
        void SetString(string key, string value);
        void DeleteKey(string key);
        void Save();
    }

    public interface IRangeCueSink
    {
        /// <summary>
        /// Play has no delay argument, so any delay held in a RangeCue has to be waited out before
        /// this is called.
        /// </summary>
        void Play(SoundId id, float pitch);
    }

    public interface ISettingsRowHost
    {
        void BeforeRowChange(SettingDef def);
        void AfterRowChange(SettingDef def);
        void RowFocused(SettingDef def);
    }

    public interface ITickerTarget
    {
        void Show(int units, UiTickerFormat format);
    }

    public interface IUiModal
    {
        bool IsOpen { get; }
        void Dismiss();
    }

    public interface IUiPage
    {
        string Name { get; }
        RectTransform Root { get; }
        void Build(MenuUi ui, RectTransform stage, UiPageStack stack);
        void OnShow(object arg);
        void OnHide();
        /// <summary>
        /// OnBack returns a bool, which lets a page tell its caller whether it handled the back
        /// action itself.
        /// </summary>
        bool OnBack();
        void Tick(float unscaledDt);
    }
}
