<?php
// Stand-in for the monitoring server's receive_data.php, which is not part of this program.
// Run: php -S 127.0.0.1:8080 -t stubs
// For each post it appends the time and the posted fields, as they came, to stubs/received.log and answers OK.
file_put_contents(__DIR__ . '/received.log', date('c') . ' ' . file_get_contents('php://input') . "\n", FILE_APPEND);
echo 'OK';
