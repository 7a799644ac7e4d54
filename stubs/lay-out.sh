#!/usr/bin/env bash
# Stand-in for Steam and Realms of Magic (a host, not rebuilt; placeholder files, never the game's own).
# Usage: bash stubs/lay-out.sh DIR. Lays out a fresh copy in DIR: the Steam root DIR/Steam, whose
# libraryfolders.vdf names the library DIR/Library holding steamapps/common/Realms of Magic (the 16
# originals that the patch replaces) and appmanifest_490280.acf; and DIR/home, whose Mono registry holds
# HKCU\Software\Valve\Steam\SteamPath, so that the installer run with HOME=DIR/home finds the game.
set -e
here=$(cd "$(dirname "$0")" && pwd); mkdir -p "$1"; dir=$(cd "$1" && pwd)
key="$dir/home/.mono/registry/CurrentUser/software/valve/steam"
mkdir -p "$dir/Steam/steamapps" "$dir/Library/steamapps/common" "$key"
cp -r "$here/Realms of Magic" "$dir/Library/steamapps/common/"
cp "$here/appmanifest_490280.acf" "$dir/Library/steamapps/"
printf '"libraryfolders"\n{\n\t"0"\n\t{\n\t\t"path"\t\t"%s"\n\t}\n\t"1"\n\t{\n\t\t"path"\t\t"%s"\n\t}\n}\n' "$dir/Steam" "$dir/Library" > "$dir/Steam/steamapps/libraryfolders.vdf"
printf '<values>\n<value name="SteamPath" type="string">%s</value>\n</values>\n' "$dir/Steam" > "$key/values.xml"
