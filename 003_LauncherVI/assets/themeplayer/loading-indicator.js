// The loading screen's status line. The host sends { type: "loadingStatus", layout, information,
// percentage, entering, scale }; the wording follows LauncherThemePlayback.FormatLoadingStatus.
(function () {
  "use strict";
  const box = document.getElementById("loading");
  const label = box.querySelector(".loading-text");

  function format(layout, information, percentage, entering) {
    const progress = typeof percentage === "number"
      ? Math.max(0, Math.min(100, Math.round(percentage))) + "%"
      : "";
    if (layout === "Iv") return (progress ? progress + " " : "") + entering + " - " + information;
    if (layout === "V") return progress ? information + " " + progress + "..." : information + "\u2026";
    return progress ? progress + " " + information : information;
  }

  window.LoadingIndicator = {
    update: function (status) {
      box.className = "loading-indicator layout-" + String(status.layout || "Vi").toUpperCase();
      box.style.transform = "scale(" + (status.scale || 1) + ")";
      label.textContent = format(status.layout, status.information || "", status.percentage, status.entering || "");
      box.hidden = false;
    }
  };
})();
