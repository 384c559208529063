// Layered-scene player for launcher theme packs, hosted by LauncherThemePlayback in a WebView2.
// Query: themeBase (pack root URL), mode (launcher = intro, game = loading screen), variant, lang, run.
// Messages to the host: { source: "launcher-theme-player", schemaVersion: 1, mode, type, ... }.
// A variant renderer (registered by the *-renderer.js files) turns the pack's timeline into
// scenes: [{ id, duration (s), layers: [url, ...] }], plus which scenes play once and which loop.
(function () {
  "use strict";
  const query = new URLSearchParams(location.search);
  const themeBase = query.get("themeBase") || "https://theme-assets.local/";
  const mode = query.get("mode") === "launcher" ? "launcher" : "game";
  const variant = query.get("variant") || "";
  const renderers = {};
  const images = new Map();
  const canvas = document.getElementById("scene");
  const context = canvas.getContext("2d");
  let plan = null;
  let stopped = false;
  let frames = 0;
  let startedAt = 0;
  let sceneIndex = -1;
  let sceneStartedAt = 0;
  let firstFrameSent = false;

  function post(type, extra) {
    const message = Object.assign(
      { source: "launcher-theme-player", schemaVersion: 1, mode: mode, type: type }, extra || {});
    if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(message);
  }

  function url(relative) {
    return new URL(relative.replace(/^\/+/, ""), themeBase).href;
  }

  async function fetchJson(relative) {
    const response = await fetch(url(relative), { cache: "no-store" });
    if (!response.ok) throw new Error(relative + ": HTTP " + response.status);
    return response.json();
  }

  function image(relative) {
    let entry = images.get(relative);
    if (!entry) {
      entry = new Image();
      entry.decoding = "async";
      entry.src = url(relative);
      images.set(relative, entry);
    }
    return entry;
  }

  function preload(scene) {
    return Promise.all(scene.layers.map(function (layer) {
      const img = image(layer);
      return img.complete ? Promise.resolve() : img.decode().catch(function () { });
    }));
  }

  function resize() {
    const ratio = window.devicePixelRatio || 1;
    canvas.width = Math.max(1, Math.round(innerWidth * ratio));
    canvas.height = Math.max(1, Math.round(innerHeight * ratio));
  }

  // Cover-fit, the same as the host's UniformToFill frames.
  function drawCover(img) {
    if (!img.complete || !img.naturalWidth) return;
    const scale = Math.max(canvas.width / img.naturalWidth, canvas.height / img.naturalHeight);
    const width = img.naturalWidth * scale;
    const height = img.naturalHeight * scale;
    context.drawImage(img, (canvas.width - width) / 2, (canvas.height - height) / 2, width, height);
  }

  // The scene at a timeline position. The intro plays its "once" scenes (or, without any, the
  // loop scenes) a single time and then ends (null); the loading screen plays the "once" scenes
  // and then repeats the loop scenes.
  function sceneAt(elapsed) {
    let position = elapsed;
    const opening = mode === "launcher" && plan.once.length === 0 ? plan.loop : plan.once;
    for (let i = 0; i < opening.length; i++) {
      const scene = plan.scenes[opening[i]];
      if (position < scene.duration) return { index: opening[i], offset: position };
      position -= scene.duration;
    }
    if (mode === "launcher" || plan.loop.length === 0) return null;
    const total = plan.loop.reduce(function (sum, i) { return sum + plan.scenes[i].duration; }, 0);
    position = total > 0 ? position % total : 0;
    for (let i = 0; i < plan.loop.length; i++) {
      const scene = plan.scenes[plan.loop[i]];
      if (position < scene.duration) return { index: plan.loop[i], offset: position };
      position -= scene.duration;
    }
    return { index: plan.loop[0], offset: 0 };
  }

  function draw(now) {
    if (stopped) return;
    const elapsed = (now - startedAt) / 1000;
    const current = sceneAt(elapsed);
    if (!current) {
      stopped = true;
      post("completed");
      return;
    }
    if (current.index !== sceneIndex) {
      sceneIndex = current.index;
      sceneStartedAt = now - current.offset * 1000;
      post("sceneSelected", { sceneId: String(plan.scenes[sceneIndex].id) });
      const next = plan.scenes[(sceneIndex + 1) % plan.scenes.length];
      if (next) preload(next);
    }
    context.fillStyle = "#000";
    context.fillRect(0, 0, canvas.width, canvas.height);
    plan.scenes[sceneIndex].layers.forEach(function (layer) { drawCover(image(layer)); });
    frames++;
    if (!firstFrameSent) {
      firstFrameSent = true;
      post("firstFrame");
    }
    requestAnimationFrame(draw);
  }

  function heartbeat() {
    if (stopped) return;
    const now = performance.now();
    post("heartbeat", {
      frames: frames,
      hidden: document.hidden,
      cueFrames: frames,
      cueSuspended: false,
      elapsed: startedAt ? (now - startedAt) / 1000 : 0,
      sceneElapsed: sceneStartedAt ? (now - sceneStartedAt) / 1000 : 0
    });
  }

  async function start() {
    try {
      resize();
      addEventListener("resize", resize);
      const renderer = renderers[variant];
      if (!renderer) throw new Error("No renderer for variant '" + variant + "'.");
      plan = await renderer(fetchJson, mode);
      if (!plan || !plan.scenes.length) throw new Error("The theme timeline has no scenes.");
      await preload(plan.scenes[plan.once.length ? plan.once[0] : plan.loop[0]]);
      post("sceneReady");
      startedAt = performance.now();
      setInterval(heartbeat, 1000);
      requestAnimationFrame(draw);
    } catch (error) {
      post("error", { message: String(error && error.message || error) });
    }
  }

  // Normalizes one scene entry of a plain timeline: { id?, duration|seconds|durationMs,
  // layers|images: [url | { url|src|image }] | image: url }.
  function plainScene(entry, index, prefix) {
    const raw = entry.layers || entry.images || (entry.image ? [entry.image] : []);
    const layers = raw.map(function (layer) {
      const path = typeof layer === "string" ? layer : (layer.url || layer.src || layer.image);
      return path ? (prefix || "") + path : null;
    }).filter(Boolean);
    const duration = typeof entry.durationMs === "number" ? entry.durationMs / 1000
      : typeof entry.duration === "number" ? entry.duration
      : typeof entry.seconds === "number" ? entry.seconds : 6;
    return { id: entry.id !== undefined ? entry.id : index, duration: Math.max(0.05, duration), layers: layers };
  }

  // A timeline is either an array of scenes or { scenes: [...], intro?: [ids], loop?: [ids] };
  // without intro/loop lists every scene loops.
  function plainPlan(document, prefix) {
    const list = Array.isArray(document) ? document : (document.scenes || []);
    const scenes = list.map(function (entry, index) { return plainScene(entry, index, prefix); })
      .filter(function (scene) { return scene.layers.length; });
    const indexesOf = function (ids) {
      return (ids || []).map(function (id) {
        return scenes.findIndex(function (scene) { return String(scene.id) === String(id); });
      }).filter(function (i) { return i >= 0; });
    };
    let once = indexesOf(document.intro);
    let loop = indexesOf(document.loop);
    if (!once.length && !loop.length) loop = scenes.map(function (_, i) { return i; });
    return { scenes: scenes, once: once, loop: loop };
  }

  window.ThemePlayer = {
    register: function (variants, renderer) {
      variants.forEach(function (name) { renderers[name] = renderer; });
    },
    plainPlan: plainPlan,
    start: start
  };

  window.stopThemePlayback = function () { stopped = true; };

  if (window.chrome && window.chrome.webview) {
    window.chrome.webview.addEventListener("message", function (event) {
      const data = event.data || {};
      if (data.type === "nudge") resize();
      else if (data.type === "loadingStatus" && window.LoadingIndicator) window.LoadingIndicator.update(data);
    });
  }
})();
