/* The script Renvavik injects through WebDriver is not in the repository; this file stands for lib/webdrive_jstools.js. */
