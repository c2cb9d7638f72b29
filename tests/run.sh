#!/usr/bin/env bash
# Runs bin/Setup.exe and the launcher under mono, as a user would, on a package and game folders
# made in a temporary folder from stand-in files of any bytes. Prints "N passed, N failed".
set -u
export LANG=C.UTF-8 LC_ALL=C.UTF-8
top=$(cd "$(dirname "$0")/.." && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

# The value of a string constant of PatchFiles, and its path with forward slashes.
constant() { sed -n 's/.*[ ,]'"$1"' = @\{0,1\}"\([^"]*\)".*/\1/p' "$top/src/PatchFiles.cs"; }
unix() { printf '%s' "${1//\\//}"; }
GAME=$(constant Game) SCRIPT=$(constant GameScript) LAUNCHER=$(constant Launcher)
PRIVATE=$(constant Private) RUNTIME=$(constant Runtime) PRIVATE_GAME=$(constant PrivateGame)
OVERLAY=$(constant Overlay) CONFIG=$(constant Config) STATE=$(constant State)

sha() { sha256sum "$1" | cut -c1-64; }
# entry KIND FILE RECORDED: one manifest or state line for FILE.
entry() { printf '%s\t%s\t%s\n' "$1" "$(sha "$2")" "$3"; }
base_entries() { entry base "$game/$GAME" "$GAME"; entry base "$game/$SCRIPT" "$SCRIPT"; }

# A game folder holding only the two game files.
new_game() {
    game=$work/game; rm -rf "$game"; mkdir -p "$game"
    echo executable > "$game/$GAME"; echo script > "$game/$SCRIPT"
}

# A copy of Setup.exe with its package beside it, made for the current game folder.
new_package() {
    package=$work/package; rm -rf "$package"; mkdir -p "$package/patch/$(unix "$RUNTIME")"
    cp "$top/bin/Setup.exe" "$package/"
    echo launcher > "$package/patch/$LAUNCHER"
    echo overlay > "$package/patch/$(unix "$OVERLAY")"
    { base_entries
      entry file "$package/patch/$LAUNCHER" "$LAUNCHER"
      entry file "$package/patch/$(unix "$OVERLAY")" "$OVERLAY"; } > "$package/patch-manifest.tsv"
}

# A game folder laid out as an install leaves it, with the built launcher and a private game that
# writes its working directory into "started".
installed_game() {
    new_game; mkdir -p "$game/$(unix "$RUNTIME")" "$game/$PRIVATE/backup"
    cp "$top/bin/$LAUNCHER" "$game/$LAUNCHER"
    echo overlay > "$game/$(unix "$OVERLAY")"
    printf '#!/bin/sh\npwd > started\n' > "$game/$(unix "$PRIVATE_GAME")"
    chmod +x "$game/$(unix "$PRIVATE_GAME")"
    printf '[overlay]\r\nhotkey=88\r\n' > "$game/$(unix "$CONFIG")"
    { base_entries
      entry file "$game/$LAUNCHER" "$LAUNCHER"
      entry file "$game/$(unix "$OVERLAY")" "$OVERLAY"
      entry file "$game/$(unix "$PRIVATE_GAME")" "$PRIVATE_GAME"
      entry config "$game/$(unix "$CONFIG")" "$CONFIG"; } > "$game/$(unix "$STATE")"
}

# setup ARGS: runs Setup.exe; out holds both output streams, rc the exit code.
setup() { out=$(mono "${package:-$top/bin}/Setup.exe" "$@" 2>&1); rc=$?; }
# is RC TEXT: the last run exited with RC and printed exactly TEXT.
is() {
    [ "$rc" = "$1" ] && [ "$out" = "$2" ] && return
    echo "  expected $1 \"$2\", got $rc \"$out\"" >&2; exit 1
}
want() { "$@" || { echo "  failed: $*" >&2; exit 1; }; }
# The names and contents of everything in the game folder.
snapshot() { (cd "$game" && find . | sort && find . -type f | sort | xargs sha256sum); }

test_dialog() {
    local title
    title="$(constant Title) 双语补丁"
    xvfb-run -a bash -c '
        mono "$1" & pid=$!
        for i in $(seq 60); do
            id=$(xdotool search --name HD 2>/dev/null | head -n 1)
            [ -n "$id" ] && break; sleep 0.5
        done
        name=$(xdotool getwindowname "$id" 2>/dev/null); kill $pid
        [ "$name" = "$2" ]' dialog "$top/bin/Setup.exe" "$title"
}

# install_fails TEXT: an install into the game folder fails with TEXT.
install_fails() { setup --install --game-dir "$game"; is 1 "$1"; }

test_install_ends_at_private_executable() {
    new_game; new_package
    local before; before=$(snapshot)
    install_fails "此版本的游戏程序无法创建中文启动入口。"
    want [ "$(snapshot)" = "$before" ]
}

test_install_refusals() {
    new_game; new_package
    local before; before=$(snapshot)
    setup --install --game-dir "$game" --hotkey 87
    want [ "$rc" = 2 ]
    echo changed > "$package/patch/$(unix "$OVERLAY")"
    install_fails "缺少文件或校验不通过：$OVERLAY"
    want [ "$(snapshot)" = "$before" ]
    new_package; entry file "$package/patch/$LAUNCHER" "$PRIVATE_GAME" >> "$package/patch-manifest.tsv"
    install_fails "补丁清单含无效项目：$PRIVATE_GAME"
    new_package; printf 'file\t%064d\t%s\n' 0 "$PRIVATE\\..\\x" >> "$package/patch-manifest.tsv"
    install_fails "补丁清单含无效路径。"
    rm "$package/patch-manifest.tsv"
    install_fails "找不到补丁文件清单。"
    new_package; echo other > "$game/$GAME"
    install_fails "不支持此游戏版本，或原文件已被替换：$GAME"
    new_package; echo old > "$game/$LAUNCHER"
    install_fails "检测到旧补丁或同名文件，请先用原安装器卸载。"
}

test_check() {
    installed_game
    setup --check --game-dir "$game"
    is 0 "文件校验通过。"
    setup --install --game-dir "$game"
    is 0 "补丁已安装并通过校验。"
    # The config may be edited; without --game-dir the folder is found above the current one.
    echo "hotkey=90" >> "$game/$(unix "$CONFIG")"
    out=$(cd "$game/$PRIVATE" && mono "$top/bin/Setup.exe" --check 2>&1); rc=$?
    is 0 "文件校验通过。"
    echo changed > "$game/$(unix "$OVERLAY")"
    setup --check --game-dir "$game"
    is 1 "缺少文件或校验不通过：$OVERLAY"
}

test_uninstall() {
    installed_game
    setup --uninstall --game-dir "$game"
    is 0 "卸载完成。"
    want [ "$(ls -A "$game" | tr '\n' ' ')" = "$(printf '%s\n' "$GAME" "$SCRIPT" | sort | tr '\n' ' ')" ]
    setup --uninstall --game-dir "$game"
    is 0 "此目录未安装本补丁。"
    installed_game; echo changed > "$game/$(unix "$OVERLAY")"
    setup --uninstall --game-dir "$game"
    local backup="${out#卸载完成。已保留补丁数据：}"
    want [ "$rc" = 0 ] && want [ "$backup" != "$out" ]
    want [ "$(cd "$game/$backup" && find . -type f)" = "./$(unix "$OVERLAY")" ]
    installed_game; rm "$game/$(unix "$STATE")"
    setup --uninstall --game-dir "$game"
    is 1 "此目录未安装本补丁，或安装记录已丢失。"
}

test_usage() {
    installed_game
    local args
    for args in "--game-dir $game" "--check --uninstall --game-dir $game" "--check --verbose"; do
        setup $args
        want [ "$rc" = 2 ]
    done
    setup --check --quiet --game-dir "$game"
    is 0 ""
    rm "$game/$(unix "$OVERLAY")"
    setup --check --quiet --game-dir "$game"
    is 1 ""
}

test_launcher_starts_private_game() {
    installed_game
    (cd "$work" && mono "$game/$LAUNCHER")
    local i
    for i in $(seq 40); do [ -s "$game/started" ] && break; sleep 0.25; done
    want [ "$(cat "$game/started" 2>/dev/null)" = "$game" ]
}

passed=0 failed=0
for name in $(declare -F | sed -n 's/^declare -f \(test_.*\)/\1/p'); do
    if ("$name"); then passed=$((passed + 1)); echo "ok   $name"
    else failed=$((failed + 1)); echo "FAIL $name"; fi
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
