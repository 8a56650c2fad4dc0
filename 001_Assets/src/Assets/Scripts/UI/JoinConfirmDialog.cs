using System;
using Solrivio.Game.Net;
using UnityEngine;

namespace Solrivio.Game
{
    // Asks before joining a server that came from a link rather than the player's own pick. Declining forgets
    // the link.
    public static class JoinConfirmDialog
    {
        public const string Title = "JOIN ANOTHER SERVER?";
        public const string JoinLabel = "JOIN";
        public const string OfficialFallbackName = "the official server";

        static UiModal _open;

        // The confirm and the decline both go through these, so tests can drive the exact path a player presses.
        public static Func<bool> Confirmer = NetSession.ConfirmPendingJoin;
        public static Action Decliner = NetSession.DeclinePendingJoin;
        public static Func<string> PendingHost = () => NetSession.PendingJoinConfirm;

        public static UiModal Current
        {
            get { return _open != null && _open.IsOpen && _open.Root != null ? _open : null; }
        }

        // Pure text, so a test can prove the dialog names the server it would connect to.
        public static string BodyFor(string host, string officialName)
        {
            var shown = OnlineMenu.HostShown(host);
            if (shown.Length == 0)
            {
                shown = "a server with no name";
            }

            var name = OnlineMenu.Plain((officialName ?? "").Trim());
            if (name.Length > 32)
            {
                name = name.Substring(0, 32);
            }

            if (name.Length == 0)
            {
                name = OfficialFallbackName;
            }

            return "This link sends you to " + shown + ", which is not " + name + ". Join only if you trust the sender.";
        }

        public static UiModal Open(MenuUi ui, string host, Action onJoin, Action onCancel)
        {
            if (ui == null)
            {
                return null;
            }

            var existing = Current;
            if (existing != null)
            {
                return existing;
            }

            var modal = UiModal.Confirm(ui, Title, BodyFor(host, OnlineConfig.ServerName), JoinLabel, UiButtonStyle.Primary, onJoin, onCancel);
            if (modal == null)
            {
                return null;
            }

            if (modal.ConfirmButton != null)
            {
                modal.ConfirmButton.Help = "JOIN " + OnlineMenu.HostShown(host).ToUpperInvariant();
                modal.ConfirmButton.Rect.gameObject.AddComponent<UiTestSkip>();
            }

            if (modal.CancelButton != null)
            {
                modal.CancelButton.Help = "STAY HERE AND FORGET THE LINK";
            }

            _open = modal;
            modal.OnClosed = () =>
            {
                if (ReferenceEquals(_open, modal))
                {
                    _open = null;
                }
            };
            return modal;
        }

        // Raises the dialog for a pending link, unless one is already open or another modal is showing.
        public static UiModal ShowPending(MenuUi ui, UiPageStack stack)
        {
            if (ui == null)
            {
                return null;
            }

            var existing = Current;
            if (existing != null)
            {
                return existing;
            }

            var host = PendingHost?.Invoke() ?? "";
            if (string.IsNullOrEmpty(host))
            {
                return null;
            }

            if (ui.HasOpenModal)
            {
                return null;
            }

            return Open(ui, host, () => Join(ui, stack), Decline);
        }

        // Also the join a link asks for from this machine, which needs no asking.
        public static void Join(MenuUi ui, UiPageStack stack)
        {
            // The match settings are switched on for the join and restored if it is refused.
            var networkedWas = MatchSettings.Networked;
            var appliedWas = MatchSettings.Applied;
            MatchSettings.Networked = true;
            MatchSettings.Applied = true;

            var trusted = Confirmer != null && Confirmer();
            if (!trusted)
            {
                MatchSettings.Networked = networkedWas;
                MatchSettings.Applied = appliedWas;
                return;
            }

            // The join returns to the multiplayer hub, so put it on the stack if it is not on top.
            if (stack != null && (stack.Top == null || stack.Top.Name != "multi"))
            {
                stack.Push("multi");
            }

            JoinDialog.Open(ui, stack, OnlineJoin.LastAddress);
        }

        // Declined: forget the link.
        static void Decline()
        {
            Decliner?.Invoke();
        }

        public static void Clear()
        {
            _open = null;
        }
    }
}
