// GTA V packs: media/startup-scenes.json, a plain scene timeline (see ThemePlayer.plainPlan).
ThemePlayer.register(["v"], function (fetchJson) {
  return fetchJson("media/startup-scenes.json").then(function (timeline) { return ThemePlayer.plainPlan(timeline); });
});
