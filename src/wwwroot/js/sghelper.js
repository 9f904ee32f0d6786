// Browser side of SafeGuardWebApp.JavascriptHelper: one function per C# method.
window.sgAppVersion = "1.100";

window.sgHelper = (function () {
    "use strict";

    const ROOT_DIALOG_ID = "navui_root_dialog";
    const TOP_BAR_ID = "navui_titlebar";
    const BOTTOM_BAR_ID = "navui_bottombar";
    const FADED_CLASS = "navui-faded";
    const ENCRYPT_KEY_TEXT = "CALLENEX-Digital-vitals";

    const byId = (id) => document.getElementById(id);
    let keyPromise = null;

    function modal(id) {
        const el = byId(id);
        if (!el) {
            console.warn("sgHelper: no dialog element '" + id + "'");
            return null;
        }
        return bootstrap.Modal.getOrCreateInstance(el);
    }

    // Bootstrap ignores show()/hide() while a modal is still animating: run it once the animation ends
    // (and after what was queued before it, which may start another animation).
    function whenSettled(id, m, action) {
        if (m._isTransitioning) {
            byId(id).addEventListener(m._isShown ? "shown.bs.modal" : "hidden.bs.modal", () => whenSettled(id, m, action), { once: true });
        } else {
            action(m);
        }
    }

    // A menu item closes its menu also while the menu is still fading in (Bootstrap ignores that dismiss).
    document.addEventListener("click", (e) => {
        const menu = e.target.closest?.(".list-group-item[data-bs-dismiss=modal]")?.closest(".modal");
        if (menu) window.sgHelper.closeDialog(menu.id);
    });

    function intersect(a, b) {
        return {
            left: Math.max(a.left, b.left), top: Math.max(a.top, b.top),
            right: Math.min(a.right, b.right), bottom: Math.min(a.bottom, b.bottom)
        };
    }

    return {
        getViewportSize: () => ({ width: window.innerWidth, height: window.innerHeight }),

        // Visible = rect intersects the viewport and every clipping (overflow != visible) ancestor.
        isElementVisible(id) {
            const el = byId(id);
            if (!el) return false;
            let r = intersect(el.getBoundingClientRect(),
                { left: 0, top: 0, right: window.innerWidth, bottom: window.innerHeight });
            for (let p = el.parentElement; p && p !== document.body; p = p.parentElement) {
                const s = getComputedStyle(p);
                if (s.overflowX !== "visible" || s.overflowY !== "visible") {
                    r = intersect(r, p.getBoundingClientRect());
                }
            }
            return r.right > r.left && r.bottom > r.top;
        },

        scrollToElement(id) {
            byId(id)?.scrollIntoView({ block: "nearest", inline: "center" });
        },

        // Mouse/touch drag changes scrollLeft (the containers use overflow-x:hidden).
        dragToScroll(id) {
            const el = byId(id);
            if (!el || el.dataset.sgDrag) return;
            el.dataset.sgDrag = "1";
            let startX = null, startLeft = 0, moved = false;
            const start = (x) => { startX = x; startLeft = el.scrollLeft; moved = false; };
            const move = (x) => {
                if (startX === null) return;
                if (Math.abs(x - startX) > 5) moved = true;
                el.scrollLeft = startLeft - (x - startX);
            };
            const end = () => { startX = null; };
            el.addEventListener("mousedown", (e) => { start(e.clientX); e.preventDefault(); });
            window.addEventListener("mousemove", (e) => move(e.clientX));
            window.addEventListener("mouseup", end);
            el.addEventListener("touchstart", (e) => start(e.touches[0].clientX), { passive: true });
            el.addEventListener("touchmove", (e) => move(e.touches[0].clientX), { passive: true });
            el.addEventListener("touchend", end);
            // A drag is not a click on the item under the pointer.
            el.addEventListener("click", (e) => { if (moved) { e.stopPropagation(); e.preventDefault(); moved = false; } }, true);
        },

        getElementHeight(id) {
            const el = byId(id);
            return el ? el.getBoundingClientRect().height : 0;
        },

        getSliderValue(id) {
            const v = parseFloat(byId(id)?.value);
            return isNaN(v) ? 0 : v;
        },

        // dotnetRef (optional) gets DialogClosed(id) once, when the modal is hidden.
        showDialog(id, dotnetRef) {
            const m = modal(id);
            if (!m) return;
            whenSettled(id, m, (d) => {
                if (dotnetRef) {
                    byId(id).addEventListener("hidden.bs.modal",
                        () => dotnetRef.invokeMethodAsync("DialogClosed", id), { once: true });
                }
                d.show();
            });
        },

        closeDialog(id) {
            const el = byId(id);
            const m = el ? bootstrap.Modal.getInstance(el) : null;
            if (m) whenSettled(id, m, (d) => d.hide());
        },

        showRootDialog() { window.sgHelper.showDialog(ROOT_DIALOG_ID); },

        closeRootDialog() { window.sgHelper.closeDialog(ROOT_DIALOG_ID); },

        enablePopovers() {
            document.querySelectorAll('[data-bs-toggle="popover"]')
                .forEach((el) => bootstrap.Popover.getOrCreateInstance(el));
        },

        showPopover(id) {
            const el = byId(id);
            if (el) bootstrap.Popover.getOrCreateInstance(el).show();
        },

        hidePopover(id) {
            const el = byId(id);
            if (el) bootstrap.Popover.getInstance(el)?.hide();
        },

        // bar: 0 Both, 1 Top, 2 Bottom. fade: 0 UnFade (== In), 1 Fade.
        navigationBarFade(bar, fade) {
            const ids = bar === 1 ? [TOP_BAR_ID] : bar === 2 ? [BOTTOM_BAR_ID] : [TOP_BAR_ID, BOTTOM_BAR_ID];
            ids.forEach((id) => byId(id)?.classList.toggle(FADED_CLASS, fade === 1));
        },

        getVideoSourceSize(id) {
            const v = byId(id);
            return { width: v ? v.videoWidth : 0, height: v ? v.videoHeight : 0 };
        },

        setVideoPlaybackRate(id, rate) {
            const v = byId(id);
            if (v) v.playbackRate = rate;
        },

        async playVideo(id) {
            try { await byId(id)?.play(); } catch (e) { console.warn("sgHelper: play failed", e); }
        },

        pauseVideo(id) { byId(id)?.pause(); },

        getVideoCurrentTime(id) { return byId(id)?.currentTime ?? 0; },

        // AES-GCM, key = SHA-256(UTF-8 ENCRYPT_KEY_TEXT), result = base64(iv[12] || ciphertext || tag[16]).
        // crypto.subtle needs a secure context (https, localhost or 127.0.0.1).
        async encrypt(text) {
            const subtle = globalThis.crypto.subtle;
            keyPromise ??= subtle.digest("SHA-256", new TextEncoder().encode(ENCRYPT_KEY_TEXT))
                .then((hash) => subtle.importKey("raw", hash, { name: "AES-GCM" }, false, ["encrypt"]));
            const iv = globalThis.crypto.getRandomValues(new Uint8Array(12));
            const cipher = new Uint8Array(await subtle.encrypt({ name: "AES-GCM", iv: iv }, await keyPromise,
                new TextEncoder().encode(text ?? "")));
            const all = new Uint8Array(iv.length + cipher.length);
            all.set(iv);
            all.set(cipher, iv.length);
            let bin = "";
            all.forEach((b) => { bin += String.fromCharCode(b); });
            return btoa(bin);
        },

        async webShare(title, text, url) {
            if (navigator.share) {
                try { await navigator.share({ title: title, text: text, url: url }); return; }
                catch (e) { if (e.name === "AbortError") return; }
            }
            window.open(url, "_blank");
        },

        openInNewWindow(url) { window.open(url, "_blank"); },

        getCurrentPwaVersion: () => window.sgAppVersion
    };
})();
