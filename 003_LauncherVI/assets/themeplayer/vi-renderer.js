// GTA VI packs: media/scenes-v2/index.json lists scenes 00-36 ({ refs: { id }, count, fps }); each
// media/scenes-v2/<id>.json has an object table whose "image" objects point at WebP files below
// media/scenes-v2/. Scene 00 opens, scene 01 is skipped and 02-36 loop on the loading screen.
ThemePlayer.register(["vi"], async function (fetchJson) {
  const index = await fetchJson("media/scenes-v2/index.json");
  const ordered = index.slice().sort(function (a, b) { return a.refs.id.localeCompare(b.refs.id); });
  const scenes = [];
  for (const entry of ordered) {
    const id = entry.refs.id;
    if (id === "01") continue;
    const scene = await fetchJson("media/scenes-v2/" + id + ".json");
    const layers = Object.keys(scene.objects)
      .map(function (name) { return scene.objects[name]; })
      .filter(function (object) { return object.kind === "image" && object.url; })
      .map(function (object) { return "media/scenes-v2/" + object.url; });
    scenes.push({ id: id, duration: Math.max(0.05, entry.count / entry.fps), layers: layers });
  }
  const playable = scenes.filter(function (scene) { return scene.layers.length; });
  const opening = playable.findIndex(function (scene) { return scene.id === "00"; });
  const loop = playable.map(function (_, i) { return i; }).filter(function (i) { return i !== opening; });
  return { scenes: playable, once: opening >= 0 ? [opening] : [], loop: loop };
});
