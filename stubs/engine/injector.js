// Stand-in for the bundled theme engine's injector, which keeps the theme applied in the running
// target application; it does not talk to that application. It takes the watcher's arguments
// (--port, --theme, --media-base-url, --application, --parent-pid), logs each change of theme.json,
// and exits by itself once the parent process is gone.
const fs = require('fs');

const args = {};
for (let i = 2; i + 1 < process.argv.length; i += 2) args[process.argv[i].replace(/^--/, '')] = process.argv[i + 1];
console.log(`watching ${args.theme} for ${args.application} on port ${args.port}`);

fs.watchFile(args.theme, { interval: 500 }, () => console.log(`theme changed: ${args.theme}`));

setInterval(() => {
  try {
    process.kill(Number(args['parent-pid']), 0);
  } catch (error) {
    if (error.code === 'ESRCH') process.exit(0);
  }
}, 1000);
