#!/usr/bin/env python3
"""Recomputes the list of src files not yet in the build.

Builds src/ with every file (but those that stay out for good), drops the files that report an
error, and repeats until what is left compiles; then rewrites the NotYetIn list of src/Game.csproj.
  python3 tools/inbuild.py           rewrite the list
  python3 tools/inbuild.py --check   only print what would come in or go out
  python3 tools/inbuild.py --errors  also print the errors that kept each file out
"""
import os, re, subprocess, sys, tempfile

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
PROJ = os.path.join(ROOT, "src", "Game.csproj")
ERR = re.compile(r"^(.*?\.cs)\(\d+,\d+\): error (CS\d+)")
BLOCK = re.compile(r'(<ItemGroup Label="NotYetIn"[^>]*>\n)(.*?)(  </ItemGroup>)', re.S)


def build(excluded):
    with tempfile.NamedTemporaryFile("w", suffix=".props", delete=False) as f:
        f.write("<Project><ItemGroup>\n")
        f.writelines(f'<Compile Remove="{p}" />\n' for p in sorted(excluded))
        f.write("</ItemGroup></Project>\n")
    out = subprocess.run(["dotnet", "build", PROJ, "-nologo", "-v:q", "-clp:NoSummary;ErrorsOnly",
                          "-p:AllSrc=true", f"-p:ExcludeProps={f.name}", "-p:RunAnalyzers=false"],
                         capture_output=True, text=True).stdout
    os.unlink(f.name)
    bad, other = {}, []
    for line in out.splitlines():
        m = ERR.match(line.strip())
        if m and os.path.abspath(m.group(1)).startswith(os.path.join(ROOT, "src") + os.sep):
            path = os.path.relpath(os.path.abspath(m.group(1)), os.path.join(ROOT, "src"))
            bad.setdefault(path, set()).add(line.strip().split(" [")[0])
        elif "error" in line:
            other.append(line)
    return bad, other


def main():
    text = open(PROJ).read()
    old = set(re.findall(r'<Compile Remove="([^"]+)" />', BLOCK.search(text).group(2)))
    excluded, errors = set(), []
    while True:
        bad, other = build(excluded)
        if other and not bad:
            sys.exit("build fails outside src/:\n" + "\n".join(other[:20]))
        if not bad:
            break
        excluded |= set(bad)
        errors += sorted(e for lines in bad.values() for e in lines)
        print(f"{len(bad)} more files with errors, {len(excluded)} out", flush=True)
    if "--errors" in sys.argv:
        print(*errors, sep="\n")
    print("comes in:", *sorted(old - excluded), sep="\n  ")
    print("goes out:", *sorted(excluded - old), sep="\n  ")
    if "--check" not in sys.argv and "--errors" not in sys.argv:
        body = "".join(f'    <Compile Remove="{p}" />\n' for p in sorted(excluded))
        open(PROJ, "w").write(BLOCK.sub(lambda m: m.group(1) + body + m.group(3), text))
        print(f"{len(excluded)} files not yet in the build")


if __name__ == "__main__":
    main()
