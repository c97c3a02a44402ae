#!/usr/bin/env bash
# Builds the launcher, then starts it as its users do, each case with a fresh HOME and its own Xvfb.
cd "$(dirname "$0")/.." || exit 1
dotnet build src -nologo -v q >/dev/null || { dotnet build src -nologo;exit 1;}
exe=$PWD/src/bin/Debug/net48/Launcher.exe stub=$PWD/src/obj/release/Taply-Windows pass=0 fail=0
id=$(sha256sum src/obj/payload.zip|cut -c1-64|tr a-f A-F)
check(){ if eval "$2";then pass=$((pass+1));else fail=$((fail+1));echo "FAIL: $1";fi;}
end(){ kill $(head -qn1 "$HOME"/.user32/* 2>/dev/null) $xvfb 2>/dev/null;}
fresh(){
    [ -z "$xvfb" ]||end
    boxes= ;export HOME=$(mktemp -d);Xvfb -displayfd 3 3>"$HOME/display" 2>/dev/null & xvfb=$!
    until [ -s "$HOME/display" ];do sleep 0.1;done;export DISPLAY=:$(cat "$HOME/display")
    share=$HOME/.local/share/Taply old="$HOME/.config/UniKeyAnh/Templates" store=$HOME/.config/Taply/Templates
    win="$HOME/.user32/UniKey MainWnd" release=$share/releases/$id/Taply-Windows
}
launch(){ MONO_IOMAP=all timeout 60 mono "$exe" "$@" >>"$HOME/out" 2>&1;}
# The process id of the app whose window is open, once it is not $1.
app(){ for i in {1..50};do p=$(head -n1 "$win" 2>/dev/null);[ -n "$p" ]&&[ "$p" != "$1" ]&&kill -0 $p 2>/dev/null&&{ echo $p;return;};sleep 0.2;done;}
# Starts the launcher, dismisses its message box with Return as a user would and waits for it to end.
boxed(){ launch "$@" & l=$!;timeout 40 xdotool search --sync --name '^Taply$' windowfocus --sync key Return&&boxes+=x;wait $l;}

fresh;launch;a=$(app)
check "first start unpacks one release named by the payload's SHA-256" '[ "$(ls $share/releases)" = $id ]&&cmp -s $release/Taply.exe $stub/Taply.exe'
check "the manifests are copied to web-trial" 'cmp -s $share/web-trial/vn.taply.templates.json stubs/browser/vn.taply.templates.json&&cmp -s $share/web-trial/firefox-host.json stubs/browser/firefox-host.json'
hosts=$HOME/.mono/registry/CurrentUser/software
check "the native-messaging hosts are registered" 'for b in google/chrome bravesoftware/brave-browser microsoft/edge;do grep -q ">$share/web-trial/vn.taply.templates.json<" $hosts/$b/nativemessaginghosts/vn.taply.templates/values.xml||exit 1;done;grep -q ">$share/web-trial/firefox-host.json<" $hosts/mozilla/nativemessaginghosts/vn.taply.templates/values.xml'
check "the app runs in its folder" '[ "$(readlink /proc/$a/cwd)" = $release ]'

fresh;launch;a=$(app);kill $a
# Until it is reaped, an ended process still counts as running.
while kill -0 $a 2>/dev/null;do sleep 0.1;done;touch $release/kept
echo changed >$share/web-trial/vn.taply.templates.json;touch -d 2000-01-01 $share/web-trial/firefox-host.json
launch;app >/dev/null
check "a later start reuses the release" '[ "$(ls $share/releases)" = $id ]&&[ -e $release/kept ]'
check "a later start restores a changed web-trial file only" 'cmp -s $share/web-trial/vn.taply.templates.json stubs/browser/vn.taply.templates.json&&[ $(stat -c %Y $share/web-trial/firefox-host.json) = $(date -d 2000-01-01 +%s) ]'

fresh;mkdir -p "$old/sub";echo nested >"$old/sub/n.txt";printf '[image]\npath=/elsewhere/b.png\n' >"$old/sub/b.ini"
printf '[General]\nname=A\n[Image]\nPath = %s\\img\\a.png\nw=3\n' "$HOME/.config/UniKeyAnh\\Templates" >"$old/a.ini"
launch;app >/dev/null
check "templates are migrated, with image paths under the old folder rewritten" 'cmp -s "$old/sub/n.txt" $store/sub/n.txt&&cmp -s "$old/sub/b.ini" $store/sub/b.ini&&[ "$(cat $store/a.ini)" = "$(printf "[General]\nname=A\n[Image]\npath=%s\\\\img\\\\a.png\nw=3" $store)" ]&&[ "$(ls $HOME/.config/Taply)" = Templates ]'
fresh;mkdir -p "$old" $store;touch "$old/a.ini";launch;app >/dev/null
check "nothing moves when the store exists" '[ -z "$(ls $store)" ]'

fresh;mkdir -p "$old";touch "$old/a.ini";(cd $stub&&exec mono Taply.exe) & a=$(app)
boxed;boxed --update-from $((a+1))
check "a start while the app runs is refused, also with another process id" '[ $boxes = xx ]&&[ ! -e $share ]&&[ ! -e $HOME/.config/Taply ]&&[ $(app) = $a ]'

fresh;launch;a=$(app);launch --update-from $a;b=$(app $a)
check "an update closes the running app and starts the new one" '! kill -0 $a 2>/dev/null&&[ "$(readlink /proc/$b/cwd)" = $release ]'

fresh;mkdir -p $HOME/.user32;sleep 60 & s=$!;echo $s >"$win";SECONDS=0;boxed --update-from $s;kill $s
check "an app that does not end in time ends in the failure box" '[ $boxes = x ]&&[ ! -e $share ]&&[ $SECONDS -ge 15 ]'
fresh;mkdir -p $share;touch $share/releases;boxed
check "an unpack that fails ends in the failure box" '[ $boxes = x ]&&[ ! -e "$win" ]'
fresh;python3 -c "import sys,zipfile;zipfile.ZipFile(sys.argv[1],'w').writestr('../outside','x')" $HOME/slip.zip
dotnet build src -nologo -v q -p:Payload=$HOME/slip.zip -p:IntermediateOutputPath=$HOME/obj/ -o $HOME/slip >/dev/null
exe=$HOME/slip/Launcher.exe boxed
check "a zip entry that would land outside the release folder ends in the failure box" '[ $boxes = x ]&&[ -z "$(ls $share/releases)" ]'
end
echo "$pass passed, $fail failed"
[ $fail = 0 ]
