// The other editions: v-legacy reads media/startup-scenes.json like "v"; v-new and ol read
// media/timeline.json like "iv".
ThemePlayer.register(["v-legacy"], function (fetchJson) {
  return fetchJson("media/startup-scenes.json").then(function (timeline) { return ThemePlayer.plainPlan(timeline); });
});
ThemePlayer.register(["v-new", "ol"], function (fetchJson) {
  return fetchJson("media/timeline.json").then(function (timeline) { return ThemePlayer.plainPlan(timeline); });
});
