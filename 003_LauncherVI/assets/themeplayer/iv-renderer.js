// GTA IV packs: media/timeline.json, a plain scene timeline (see ThemePlayer.plainPlan).
ThemePlayer.register(["iv"], function (fetchJson) {
  return fetchJson("media/timeline.json").then(function (timeline) { return ThemePlayer.plainPlan(timeline); });
});
