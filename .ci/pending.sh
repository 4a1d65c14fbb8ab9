#!/usr/bin/env bash
# Rebuilds a project's Pending.props: starts from every file in the build and takes out, round by round,
# the first commit's files that report compile errors, until the project builds clean.
# Usage: bash .ci/pending.sh 002_PelvaLiaCore/PelvaLia.Core.csproj
set -uo pipefail
proj=$1; dir=$(cd "$(dirname "$proj")" && pwd); props="$dir/Pending.props"
declare -A out=()
write() {
  { echo '<Project>'; echo '  <!-- First-commit files that do not compile yet (bash .ci/pending.sh rebuilds this list). -->'
    echo '  <ItemGroup>'
    for f in $(printf '%s\n' "${!out[@]}" | sort); do echo "    <Compile Remove=\"$f\" />"; done
    echo '  </ItemGroup>'; echo '</Project>'; } > "$props"
}
dotnet restore "$proj" -v:q >/dev/null
write
for round in $(seq 1 60); do
  log=$(dotnet build "$proj" --no-restore -clp:NoSummary -v:q 2>&1)
  files=$(grep -oE "^$dir/[^(]+\.cs\([0-9]+,[0-9]+\): error" <<<"$log" | sed -E "s#^$dir/##; s#\([0-9]+,[0-9]+\): error##" | sort -u)
  if [ -z "$files" ]; then
    if grep -q ': error' <<<"$log"; then grep ': error' <<<"$log" | sort -u | head -20; echo "errors outside $dir"; exit 1; fi
    echo "clean after $round rounds, ${#out[@]} files pending"; exit 0
  fi
  for f in $files; do out[$f]=1; done
  write
  echo "round $round: ${#out[@]} pending"
done
