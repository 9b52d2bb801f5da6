// Stand-in for the bundled theme engine's command script. The real engine restyles the target
// application, which cannot run here; this one reads theme.json and prints, as one JSON line, what
// it would apply. Usage: node engine.js apply (theme from WORKBUDDY_THEME_PATH, target application
// from WORKSKIN_TARGET_APP). An unreadable theme or an unknown command exits non-zero.
const fs = require('fs');

const command = process.argv[2];
if (command !== 'apply') {
  console.error(`未知的主题引擎命令：${command ?? ''}`);
  process.exit(2);
}

let theme;
try {
  theme = JSON.parse(fs.readFileSync(process.env.WORKBUDDY_THEME_PATH, 'utf8'));
  if (theme === null || typeof theme !== 'object' || Array.isArray(theme)) throw new Error('theme.json 不是对象');
} catch (error) {
  console.error(`无法读取主题：${error.message}`);
  process.exit(1);
}

// Absent keys, or keys of another type, take ThemeSnapshot's defaults.
const value = (key, fallback) => (typeof theme[key] === typeof fallback ? theme[key] : fallback);
const application = process.env.WORKSKIN_TARGET_APP || 'workbuddy';
console.log(`applying theme to ${application}`);
console.log(JSON.stringify({
  application,
  theme: value('name', 'workSkin'),
  background: value('video', '') || value('image', ''),
  backgroundBrightness: value('backgroundBrightness', 0.6),
  videoOverlayOpacity: value('videoOverlayOpacity', 0.08),
  themeBrightness: value('themeBrightness', 1.0),
  textColor: value('textColor', 'auto'),
}));
