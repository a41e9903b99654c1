[{"domain":"bank.example","desc":"Example Bank","desc_loc":"Example Bank","seqid":""}]
